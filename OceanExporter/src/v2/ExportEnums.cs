#region Using
using System;

using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

using Ocean;
using Ocean.Core;

#endregion
namespace OceanExporter.v2
{
	/// <summary>
	/// Members keep their default order, so Low is 0, Medium is 1 and High is 2.
	/// </summary>
	public enum MeshQuality
	{
		Low,
		Medium,
		High,
	}
	
	/// <summary>
    ///	Enum that defines how instances will be handled during the export process.
    /// </summary>
    public enum InstancingMode
    {
        /// <summary>
        ///	All instances will be handled normally and geometry will be saved once and instances created.
        /// </summary>
        Normal,
        /// <summary>
        /// All instances will be flattened, so the geometry will be saved once for each instance.
        /// </summary>
        Flat,
        /// <summary>
        /// All instances will be deinstanced and the geometry replaced by instance geometry.
        /// </summary>
        DeInstanced,
    }

    /// <summary>
    /// Enum that defines the format to use while saving the export
    /// </summary>
    public enum ExportFormat
    {
        /// <summary>
        /// Binary format
        /// </summary>
        Binary,
        /// <summary>
        /// XML format
        /// </summary>
        Xml
    }
    
    /// <summary>
    /// Values are single bits so several kinds can be combined and tested with bitwise operations.
    /// </summary>
    [Flags]
    public enum ExportType
    {
        /// <summary>
        /// None is zero, so a value with no bits set means nothing is selected for export.
        /// </summary>
        None = 0,
        Geometry = 1,
        Light = 2,
        Instance = 4,
        Material = 8,
        Instrument = 16,
        Environment = 32,
        Layerset = 64,
        Setup = 128,
        Image = 256,
        /// <summary>
        /// All combines every kind above; a new kind must also be added here for All to include it.
        /// </summary>
        All = Geometry | Light | Instance | Instrument | Material | Environment| Layerset | Setup | Image
    }
}
