/*
 * Exports a Rhino document as Ocean scene data: geometry, block instances grouped by layer,
 * cameras, layer sets, lights, materials, environments, embedded images and setups. ExportAll
 * opens one writer per active export rule, or a single XML writer over a supplied Stream. Each
 * export step from ExportGeometries to ExportSetups then asks GetWriter for the writer whose
 * ExportType flags cover its kind, and returns early when none is found. Steps share state through
 * fields: Scale for unit conversion, the material names TargetMaterial records for
 * ExportMaterials, the images CreateImageNode queues for ExportEmbeddedImages, and
 * SetupEnvironment, which ExportEnvironments sets for ExportSetups. MaterialTranslator turns a
 * flattened material into Ocean XML and also parses Ocean BSDF nodes back into scalar, colour or
 * texture values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Immutable;

using Rhino;
using Rhino.Render;
using Rhino.Geometry;
using Rhino.FileIO;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.DocObjects.Tables;

using Ocean;
using Ocean.Core;
using Ocean.IO;
using IOAttribute = Ocean.IO.Attribute;
using Path = System.IO.Path;
using Texture = Ocean.Texture;

namespace OceanExporter.v2 {
    /// <summary>
    /// Holds the state of one export run, and ExportAll is its entry point. Document must be set
    /// before ExportAll, because Scale, every export step and TotalMemoryEstimate read it.
    /// </summary>
    public class Exporter {
        /// <summary>
        /// Every environment name written here starts with this prefix, so ExportRenderEnvironment
        /// and ExportEnvironments test a render environment's name both bare and prefixed.
        /// </summary>
        public static readonly string EnvironmentPrefix = "rhino-objects/environments/";
        /// <summary>
        /// Name of the additive environment that links the fallback directional lights. It is
        /// written, and may become the setup environment, only when more than one such light was
        /// exported.
        /// </summary>
        public static readonly string AggregatedEnvironmentName = EnvironmentPrefix
                                                                  + "aggregated-env";
        /// <summary>
        /// ExportSun writes the sky under this name. ExportEnvironments picks it for the setup when
        /// the sun is enabled and PreferSkylight is set, or later in its fallback chain.
        /// </summary>
        public static readonly string SkylightName = EnvironmentPrefix + "skylight";
        /// <summary>
        /// Name of the black environment that ExportDefaultEnvironment writes when the setup would
        /// otherwise have no environment to link.
        /// </summary>
        public static readonly string DefaultEnvironmentName = EnvironmentPrefix + "default";

        /// <summary>
        /// Names of every environment written in the current run, stored in bare or prefixed form.
        /// ExportRenderEnvironment reads it so a name is not written twice, and ExportEnvironments
        /// picks SetupEnvironment from it. It is replaced by a new set at the start of
        /// ExportEnvironments.
        /// </summary>
        protected HashSet<string> ExportedEnvironments = new HashSet<string>();

        /// <summary>
        /// HasFlag on this combined value tests whether an object's type is one of these flags.
        /// ExportGeometries and RegisterInstances apply the same test, so every geometry name an
        /// instance links to has a matching geometry element.
        /// </summary>
        private static readonly ObjectType AcceptedGeometryTypes = ObjectType.Surface
                                                                   | ObjectType.Brep
                                                                   | ObjectType.Mesh
                                                                   | ObjectType.SubD
                                                                   | ObjectType.BrepLoop
                                                                   | ObjectType.Extrusion;

        /// <summary>
        /// CreateImageNode's link target and ExportEmbeddedImage's element name both start with
        /// this prefix, so the link and the embedded image match.
        /// </summary>
        public static readonly string ImagePrefix = "rhino-objects/images/";
        /// <summary>
        /// Prefix for instruments made from the document's views. ExportSetups rebuilds the active
        /// view's name with the same rule so it can link to it.
        /// </summary>
        public static readonly string ViewportPrefix = "rhino-objects/views/";
        /// <summary>
        /// Named views built from Rhino data alone get this prefix. Named views that have Ocean
        /// data in Storage get OceanViewportPrefix instead, and ExportInstruments chooses between
        /// the two.
        /// </summary>
        public static readonly string NamedViewportPrefix = "rhino-objects/named-views/";
        public static readonly string OceanViewportPrefix = "rhino-objects/ocean-views/";
        /// <summary>
        /// Prefix for each named layer state that ExportLayerSets writes.
        /// </summary>
        public static readonly string LayerStatePrefix = "rhino-objects/layer-states/";
        /// <summary>
        /// Prefix for light material names. Each light's geometry name is built from the same
        /// prefixed name, so all three light elements share it.
        /// </summary>
        public static readonly string LightMaterialPrefix = "rhino-objects/lights/";

        /// <summary>
        /// Every export step reads this document, so it must be set before ExportAll.
        /// </summary>
        public RhinoDoc Document;
        /// <summary>
        /// When non-null, everything goes into this single stream as XML and no files are created.
        /// The stream is never added to UsedStreams, so Cleanup only closes the writer that wraps
        /// it.
        /// </summary>
        public Stream Stream;
        /// <summary>
        /// InitializeWriters replaces a blank or missing folder with the user's Personal folder.
        /// CreateImageNode writes image paths relative to this folder when it contains them.
        /// </summary>
        public string OutputDirectory;
        /// <summary>
        /// Base file name shared by every output file. In file mode a blank value becomes untitled.
        /// </summary>
        public string Name;


        /// <summary>
        ///     Configuration of exporter
        /// </summary>
        public ExportConfiguration Configuration = new ExportConfiguration();


        /// <summary>
        ///     All writers for the exporter, with their type as key.
        /// </summary>
        private Dictionary<ExportType, AbstractWriter> Writers = new Dictionary<ExportType, AbstractWriter>();
        
        /// <summary>
        ///     Used streams in the export
        /// </summary>
        private List<Stream> UsedStreams = new List<Stream>();

        /// <summary>
        ///     Conversion scale to meters.
        /// </summary>
        private double Scale = 1.0;

        /// <summary>
        /// Environment the setup links to. ExportEnvironments sets it, so ExportSetups must run
        /// after it, and it stays null when there is no environment writer.
        /// </summary>
        private string SetupEnvironment;
        /// <summary>
        /// Instrument the setup links to, computed in ExportSetups.
        /// </summary>
        private string SetupInstrument;
        /// <summary>
        /// Makes the missing-extension-list warning in ConsistentImageFilepath appear at most once
        /// per exporter.
        /// </summary>
        private bool WarnedAboutImageExtensions;

        /// <summary>
        /// Maps an absolute image path to its unique embedded name. EmbedImage fills it while
        /// materials and environments are exported, and ExportEmbeddedImages writes the files and
        /// empties it.
        /// </summary>
        private Dictionary<string, string> ImagesToEmbed = new Dictionary<string, string>();

        /// <summary>
        /// Record of a material name, its source and the object ids listed with it; Merge combines
        /// two records of the same material.
        /// </summary>
        public class ObjectMaterialInfo {
            public string Material { get; set; }
            /// <summary>
            /// Defaults to the material taken from the object itself, unless the source is set
            /// otherwise.
            /// </summary>
            public ObjectMaterialSource Source { get; set; } = ObjectMaterialSource.MaterialFromObject;
            public List<Guid> Objects { get; set; } = new List<Guid>();

            /// <summary>
            ///     Merge two materials into one.
            ///     May only be applied on materials originating from same source
            ///     and having the same ID.
            /// </summary>
            /// <param name="left">Left operand</param>
            /// <param name="right">Right operand</param>
            public static ObjectMaterialInfo Merge(ObjectMaterialInfo left, ObjectMaterialInfo right) {
                // Union keeps the left list's order and drops duplicate ids, so merging a record
                // with itself keeps the same objects. Material and Source come from left only, and
                // Index is not copied, so it stays at 0.
                return new ObjectMaterialInfo {
                    Material = left.Material,
                    Source = left.Source,
                    Objects = left.Objects.Union(right.Objects).ToList()
                };
            }

            public Int32 Index { get; set; }
        }

        /// <summary>
        ///     Targeted materials during geometry export.
        /// </summary>
        private HashSet<string> targetedMaterials = new HashSet<string>();

        /// <summary>
        ///     Targeted render materials during geometry export.
        /// </summary>
        private HashSet<string> targetedRenderMaterials = new HashSet<string>();

        /// <summary>
        /// Raised with byte counts reported by the file writers, each of which InitializeWriters
        /// wires to OnAdvance. The single stream writer is not wired to it.
        /// </summary>
        public event EventHandler<long> Advance;

        /// <summary>
        /// Raised with progress text, such as the target file chosen for each export rule.
        /// </summary>
        public event EventHandler<string> Log;

        protected void OnAdvance(long bytes) {
            Advance?.Invoke(this, bytes);
        }

        protected void OnLog(string info) {
            Log?.Invoke(this, info);
        }


        /// <summary>
        /// Order matters: geometry and layer export record material names through TargetMaterial,
        /// which ExportMaterials reads later; ExportEnvironments must run before ExportSetups
        /// because it sets SetupEnvironment; AddImports needs the writers still open, so Cleanup
        /// must stay last, and it also runs when a step throws, so no file is left open.
        /// </summary>
        public void ExportAll() {
            Scale = RhinoExtensions.Scale(Document.ModelUnitSystem);
            try {
                InitializeWriters();
                // Geometry is written before instances, so every geometry name an instance links
                // to already has its element.
                ExportGeometries();
                ExportInstances();
                ExportInstruments();
                ExportLayerSets();
                ExportLights();
                ExportMaterials();
                ExportEnvironments();
                // Embedded images come after materials and environments, the steps that queue
                // images through CreateImageNode, so every queued image is written out.
                ExportEmbeddedImages();
                ExportSetups();
                AddImports();
            }
            finally {
                Cleanup();
            }
        }


        /// <summary>
        ///     Retrieve the writer corresponding to the given data type..
        /// </summary>
        /// <param name="type">Targeted type</param>
        /// <returns>
        ///     The accepting writer. NULL if there is no such writer.
        /// </returns>
        private AbstractWriter GetWriter(ExportType type) {
            // Returns the first writer whose key contains all flags of the requested type. When
            // several keys cover the type, the dictionary's enumeration order decides. Example:
            // with keys Geometry|Instance and Material, a request for Instance returns the first
            // writer.
            foreach (var writerType in Writers.Keys) {
                if (writerType.HasFlag(type)) {
                    return Writers[writerType];
                }
            }

            return null;
        }


        /// <summary>
        ///     Estimates in Bytes which will be save if the export was executed.
        /// </summary>
        public long TotalMemoryEstimate => Document.Objects.Sum(ro => ro.MemoryEstimate()) + Document.InstanceDefinitions.Sum(ins => ins.GetObjects().Sum(ro => ro.MemoryEstimate()));

        /// <summary>
        ///     Verifies the conformity of the given object according to the filters of export configuration.
        /// </summary>
        /// <param name="obj">Rhino's object</param>
        /// <returns>TRUE if object is conform, otherwise FALSE.</returns>
        private bool ShouldExport(RhinoObject obj) {
            // A set Hidden filter lets hidden objects through; an unset one keeps only objects
            // that are not hidden.
            bool hiddenConformity = Configuration.Filter.Hidden || !obj.IsHidden;
            // Visible and Selected work the other way round: when set, they require the object to
            // be visible or selected.
            bool visibleConformity = !Configuration.Filter.Visible || obj.Visible;
            // The true argument includes sub-object selection, and any non-zero result counts as
            // selected.
            bool selectedConformity = !Configuration.Filter.Selected || obj.IsSelected(true) != 0;
            // Deleted objects never pass, whatever the filters say.
            return hiddenConformity && visibleConformity && selectedConformity && !obj.IsDeleted;
        }


        /// <summary>
        /// Steps branch on Schema.Version.Major and build nodes through Schema.CreateNode.
        /// </summary>
        private Schema Schema => Configuration.Schema;

        
        /// <summary>
        ///     Initialize writers to use during scene export
        /// </summary>
        private void InitializeWriters() {
            // Airing the export configuration for a better cleavage of exported file.
            Configuration.Ruleset.MergeTargets();

            // Flushing current writers
            Writers.Clear();

            // Special case : we are writing in a stream, typically when export engine is tcp
            if (Stream != null) {
                // Stream mode needs at least one active rule, because Aggregate without a seed
                // throws InvalidOperationException on an empty sequence. The OR of all active rule
                // types becomes the single key, so GetWriter returns this one writer for every
                // kind any active rule asks for.
                var mergedFlag = Configuration.Ruleset
                                              .Where(entry => entry.Active)
                                              .Select(entry => entry.Types)
                                              .Aggregate((left, right) => left | right);

                // We use xml regardless of rules, because on the other side, oceancontrib could not
                // load anything because we sent everything without specifying anywhere to write.
                Writers.Add(mergedFlag, new XMLWriter(Stream, "oceanroot", new IOAttribute("version", Schema.Version.ToString())));
                // Returning here leaves UsedStreams empty and skips the Name and OutputDirectory
                // defaults, because no file is created.
                return;
            }

            // normal case xml
            if (string.IsNullOrWhiteSpace(Name)) {
                Name = "untitled";
            }

            // A blank or nonexistent folder is replaced by the user's Personal folder before any
            // file stream is opened.
            if (string.IsNullOrWhiteSpace(OutputDirectory) || !Directory.Exists(OutputDirectory)) {
                OutputDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            // Create file streams on specified
            foreach (ExportRule rule in Configuration.Ruleset) {
                if (rule.Active) {
                    // Determine filename
                    var fname = Path.Combine(OutputDirectory, Name + (string.IsNullOrWhiteSpace(rule.FileSuffix) ? "" : "." + rule.FileSuffix));
                    Stream file = null;
                    AbstractWriter writer = null;

                    switch (rule.Format) {
                        case ExportFormat.Binary:
                            fname += ".ocbin";
                            // FileMode.Create replaces any existing file of the same name.
                            file = new FileStream(fname, FileMode.Create, FileAccess.Write);
                            writer = new Ocean.IO.BinaryWriter(file, "oceanroot");
                            break;
                        case ExportFormat.Xml:
                            fname += ".ocxml";
                            file = new FileStream(fname, FileMode.Create, FileAccess.Write);
                            writer = new XMLWriter(file, "oceanroot");
                            break;
                    }

                    // Each file writer gets the schema version attribute; the stream writer gets
                    // it through its constructor instead.
                    writer.AddAttribute("version", Schema.Version.ToString());
                    writer.Advance += (obj, bytes) => OnAdvance(bytes);
                    OnLog($"Exporting {rule.Types} to {fname}");
                    // Dictionary.Add throws ArgumentException on a repeated key, so two active
                    // rules with an identical Types value cannot both get a writer.
                    Writers.Add(rule.Types, writer);

                    // The file is kept in UsedStreams so Cleanup can close it after its writer.
                    UsedStreams.Add(file);
                }
            }
        }

        /// <summary>
        ///     Add schema's import for all exported files, beware instrument, lights and emitters won't appear in your Ocean's scene !
        /// </summary>
        private void AddImports() {
            // No exporting case
            if (Configuration.Ruleset.AllInactive || Stream != null) {
                // In stream mode everything already sits in one document, so no import parameters
                // are written.
                return;
            }

            // We will found the first active xml exporting rule; an inactive rule has no writer
            ExportRule found = null;

            // Picks the file that receives the imports. The first active rule that is XML, has no
            // suffix, or includes setups wins, and the three tests are tried on each rule in turn.
            foreach (var rule in Configuration.Ruleset) {
                if (!rule.Active) {
                    continue;
                }

                if (rule.Format == ExportFormat.Xml) {
                    found = rule;
                    break;
                }

                if (string.IsNullOrWhiteSpace(rule.FileSuffix)) {
                    found = rule;
                    break;
                }

                if (rule.Types.HasFlag(ExportType.Setup)) {
                    found = rule;
                    break;
                }
            }

            if (found == null) {
                // When no active rule meets any of the tests, the first active rule is used.
                found = Configuration.Ruleset.First(rule => rule.Active);
            }

            // Next we fill all paths exported.
            HashSet<string> fnames = new HashSet<string>();
            // The chosen file's own name goes into fnames first, so it never imports itself.
            string defaultExtension = found.Format == ExportFormat.Xml ? ".ocxml" : ".ocbin";
            string defaultSuffix = string.IsNullOrWhiteSpace(found.FileSuffix) ? "" : "." + found.FileSuffix;
            fnames.Add(Name + defaultSuffix + defaultExtension); // orginal path is where setups will be exported

            // Asking with the rule's full Types value returns that rule's writer, or any other
            // writer whose key covers the same flags.
            var baseWriter = GetWriter(found.Types);

            // Each rule's file name is added once as an import parameter on the chosen writer.
            // Example: Name scene, an XML rule without suffix chosen, and a binary rule with
            // suffix geo. scene.ocxml is skipped and the import path scene.geo.ocbin is written.
            foreach (var rule in Configuration.Ruleset) {
                string extension = rule.Format == ExportFormat.Xml ? ".ocxml" : ".ocbin";
                string suffix = string.IsNullOrWhiteSpace(rule.FileSuffix) ? "" : "." + rule.FileSuffix;
                string fname = Name + suffix + extension;

                if (!fnames.Contains(fname)) {
                    fnames.Add(fname);
                    baseWriter.AddParameter("import", "path", fname);
                }
            }
        }

        /// <summary>
        ///     Close all writers and stream
        /// </summary>
        private void Cleanup() {
            // Writers are closed before their streams, so each writer's final output is written
            // while its file is still open.
            foreach (var writer in Writers.Values) {
                writer.Close();
            }

            foreach (var stream in UsedStreams) {
                stream.Close();
                stream.Dispose();
            }

            // Clearing both lists lets a later ExportAll start fresh, and the same stream is not
            // closed twice.
            Writers.Clear();
            UsedStreams.Clear();
        }


        /// <summary>
        /// Writes one geometry element named name: an analytic sphere for a single sphere object,
        /// otherwise a mesh with linked per-component materials and per-material layer paths. The
        /// material ids given out here are the ids ExportMesh writes after each triangle, so both
        /// methods must walk the objects in the same order.
        /// </summary>
        private void ExportGeometry(AbstractWriter writer, string name, IEnumerable<RhinoObject> objects) {
            // Building the list once lets Count and FirstOrDefault run without enumerating the
            // query again.
            List<RhinoObject> objs = objects.ToList();

            // An empty object list writes nothing, so no geometry element of that name exists
            // afterwards.
            if (objs.Count() == 0) {
                return;
            }

            writer.PushElement("geometry");
            writer.AddAttribute("name", name);
            var first = objs.FirstOrDefault();
            if (first == null) {
                return;
            }

            // Only a lone sphere gets the analytic form. Its radius is written unscaled, and
            // RegisterInstances applies its centre as a translation.
            var loneSphere = objs.Count() == 1 && RhinoUtil.IsSphere(first);

            if (loneSphere) {
                writer.AddAttribute("type", "sphere");
                writer.AddAttribute("radius", (float) RhinoUtil.GetSphere(first).Radius);
            }

            else {
                writer.AddAttribute("type", "mesh");
            }

            // Create layers map and then produce linked material
            var objectLayers = new List<int>();
            var objectsComponentsToMatIndex = new List<Dictionary<ComponentIndex, int>>();
            writer.PushElement("material");
            writer.AddAttribute("name", "material");
            int matIndex = 0;
            // A single object without sub-object materials gets one linked material directly, plus
            // one layer entry for material id 0.
            if (objs.Count() == 1 && !first.HasSubobjectMaterials) {
                var mat = first.GetMaterial(ComponentIndex.Unset);
                writer.AddAttribute("type", "linked");
                writer.AddAttribute("target", TargetMaterial(mat));

                objectLayers.Add(first.Attributes.LayerIndex);
                var indicesMat = new Dictionary<ComponentIndex, int>();
                indicesMat.Add(ComponentIndex.Unset, 0);
                objectsComponentsToMatIndex.Add(indicesMat);
            }

            else {
                // Otherwise a multi material lists one linked child for each distinct component of
                // each object, numbered by matIndex across all objects. Example: object A without
                // sub-object materials and object B with components c1 and c2 give ids 0 (A), 1 (B
                // c1) and 2 (B c2).
                writer.AddAttribute("type", "multi");
                foreach (var obj in objs) {
                    var indicesMat = new Dictionary<ComponentIndex, int>();

                    // An object without sub-object materials contributes a single entry keyed by
                    // ComponentIndex.Unset.
                    foreach (var co in obj.HasSubobjectMaterials ? obj.SubobjectMaterialComponents : new ComponentIndex[] {ComponentIndex.Unset}) {
                        if (!indicesMat.ContainsKey(co)) {
                            var mat = obj.GetMaterial(co);
                            writer.PushElement("material");
                            writer.AddAttribute("name", "#");
                            writer.AddAttribute("type", "linked");
                            writer.AddAttribute("id", matIndex);
                            writer.AddAttribute("target", TargetMaterial(mat));
                            writer.PopElement();

                            // objectLayers grows in step with matIndex, so entry k holds the layer
                            // of material id k.
                            objectLayers.Add(obj.Attributes.LayerIndex);
                            indicesMat.Add(co, matIndex);
                            matIndex++;
                        }
                    }

                    // One dictionary per object, kept in object order, because ExportMesh looks
                    // them up by position.
                    objectsComponentsToMatIndex.Add(indicesMat);
                }
            }

            writer.PopElement();

            // The layer elements count again from 0, linking each element to a material id through
            // matid. Layer entries with a negative index are skipped.
            matIndex = 0;
            foreach (var layerIndex in objectLayers) {
                if (layerIndex >= 0) {
                    writer.PushElement("layer");
                    writer.AddAttribute("matid", matIndex++);
                    int local = 0;
                    // The layer path's elements become attributes l0, l1 and so on; a two-element
                    // path writes l0 and l1.
                    foreach (string elem in ((Ocean.Core.Path)RhinoUtil.MakePath(Document, layerIndex)).Elements) {
                        writer.AddAttribute("l" + local++, elem);
                    }

                    writer.PopElement();
                }
            }

            // The mesh data goes inside the same geometry element, after the material and layer
            // elements.
            if (!loneSphere) {
                ExportMesh(writer, objects, objectsComponentsToMatIndex);
            }

            writer.PopElement();
        }

        /// <summary>
        /// Writes one meshdata element. For each object it holds vertices, normals, uvs and
        /// material-tagged triangles built from the object's render meshes. Triangle indices are
        /// global across the call: they are offset by the vertices of earlier objects and of
        /// earlier render meshes of the same object.
        /// </summary>
        private void ExportMesh(AbstractWriter writer, IEnumerable<RhinoObject> objects, List<Dictionary<ComponentIndex, int>> componentsToMaterialIndices) {
            writer.PushElement("meshdata");
            writer.AddAttribute("type", "inlinepacked");
            writer.AddParameter("numuvsets", "value", "1");

            // Running total of the vertices of earlier objects, so every object's triangles index
            // into one shared vertex numbering.
            int vertices_count = 0;

            int objIndex = 0;
            foreach (RhinoObject obj in objects) {
                if (obj != null) {
                    // The four lists restart for each object, and each object writes its own group
                    // of blocks.
                    var positions = new List<float>();
                    var normals = new List<float>();
                    var uvs = new List<float>();
                    var tris = new List<int>();

                    // Objects beyond the material map get no material lookup and their triangles
                    // carry material id -1. Every object takes its place in the map, with or
                    // without render meshes.
                    var indicesMat = objIndex < componentsToMaterialIndices.Count ? componentsToMaterialIndices[objIndex] : null;
                    objIndex++;

                    int subObjOffset = 0;
                    int subObjIndex = 0;
                    var renderMeshesFlag = Rhino.Render.CustomRenderMeshes.RenderMeshProvider.Flags.ObjectTemporarilyHiddenMesh;
                    var renderMeshes = obj.RenderMeshes(MeshType.Render, null, null, ref renderMeshesFlag);
                    var instances = renderMeshes.ToArray();

                    // An object with no render mesh only prints a message and adds no vertices, so
                    // the offset for later objects stays where it was.
                    if (instances == null || instances.Count() == 0) {
                        RhinoApp.Write($"No Mesh found for {obj.Id}");
                    }

                    else {
                        foreach (var instance in instances) {
                            var mesh = instance.Mesh;
                            if (mesh != null) {
                                // Stays -1 when the object has no entry in the material map, or
                                // when no component matches this render mesh's position.
                                int materialId = -1;
                                if (indicesMat != null) {
                                    // With a whole-object material, every render mesh gets the
                                    // Unset entry's id, or 0 if the map lacks that entry.
                                    if (!obj.HasSubobjectMaterials) {
                                        materialId = indicesMat.ContainsKey(ComponentIndex.Unset) ? indicesMat[ComponentIndex.Unset] : 0;
                                    }

                                    else {
                                        // Sub-object materials are matched by comparing each
                                        // component's Index with the render mesh's position in the
                                        // instances array; the first match decides.
                                        foreach (var co in obj.SubobjectMaterialComponents) {
                                            if (co.Index == subObjIndex) {
                                                materialId = indicesMat.ContainsKey(co) ? indicesMat[co] : 0;
                                                break;
                                            }
                                        }
                                    }
                                }

                                var vertexCount = mesh.Vertices.Count;
                                positions.AddRange(mesh.Vertices.ToFloatArray());
                                normals.AddRange(mesh.Normals.ToFloatArray());

                                // Normals are padded with zeros or trimmed, so the normal list
                                // holds as many floats as the position list; a mesh without
                                // normals gets zero normals.
                                if (normals.Count < positions.Count) {
                                    normals.AddRange(new float[positions.Count - normals.Count]);
                                }

                                else if (normals.Count > positions.Count) {
                                    normals.RemoveRange(positions.Count, normals.Count - positions.Count);
                                }

                                var mappingChannels = obj.GetTextureChannels();
                                // Uses the object's first texture channel, or channel 1 when the
                                // object lists none.
                                var mappingChannel = (mappingChannels != null && mappingChannels.Any()) ? mappingChannels.First() : 1;
                                var texturingTransform = Transform.Identity;
                                // An object with its own texture mapping uses that mapping and its
                                // transform; any other object gets a surface-parameter mapping
                                // with the identity transform.
                                var texMapping = obj.HasTextureMapping() ? obj.GetTextureMapping(mappingChannel, out texturingTransform) : TextureMapping.CreateSurfaceParameterMapping();

                                if (texMapping != null) {
                                    // Texture coordinates are recomputed on the render mesh before
                                    // they are read below.
                                    mesh.SetTextureCoordinates(texMapping, texturingTransform, true);
                                }

                                uvs.AddRange(mesh.TextureCoordinates.ToFloatArray());

                                // UVs are padded with zeros to two floats per vertex of all the
                                // object's meshes so far. Example: 10 vertices and 14 UV floats
                                // gives 2 * (10 - 7) = 6 zeros.
                                if (uvs.Count / 2 < positions.Count / 3) {
                                    int uvcount = 2 * (positions.Count / 3 - uvs.Count / 2);
                                    uvs.AddRange(new float[uvcount]);
                                }

                                mesh.Faces.ConvertQuadsToTriangles();

                                // Offset = vertices of earlier objects + vertices of this object's
                                // earlier render meshes.
                                var currentFaceOffset = vertices_count + subObjOffset;
                                // Each triangle is written as four ints, three vertex indices and
                                // then the material id, which is the vm layout. Example: after a
                                // first object of 100 vertices, a face (0,1,2) with material 3
                                // becomes 100,101,102,3. A quad A,B,C,D would give A,B,C and
                                // A,C,D.
                                tris.AddRange(mesh.Faces.SelectMany(face => !face.IsTriangle
                                    ? new[] {face.A + currentFaceOffset, face.B + currentFaceOffset, face.C + currentFaceOffset, materialId, face.A + currentFaceOffset, face.C + currentFaceOffset, face.D + currentFaceOffset, materialId}
                                    : new[] {face.A + currentFaceOffset, face.B + currentFaceOffset, face.C + currentFaceOffset, materialId}).ToArray());

                                // The offset and the sub-object index advance only for non-null
                                // meshes, matching the meshes whose vertices were appended.
                                subObjOffset += vertexCount;
                                subObjIndex++;
                            }
                        }

                        // Later objects' indices start after all of this object's render meshes.
                        vertices_count += subObjOffset;

                        // An object writes its blocks only when all four lists are non-empty, yet
                        // its vertices were already added to the offset for later objects.
                        if (positions.Count != 0 && normals.Count != 0 && uvs.Count != 0 && tris.Count != 0) {
                            writer.PushElement("vertices");
                            writer.AddValue(positions.ToArray());
                            writer.PopElement();

                            writer.PushElement("normals");
                            writer.AddValue(normals.ToArray());
                            writer.PopElement();

                            writer.PushElement("uvs");
                            writer.AddValue(uvs.ToArray());
                            writer.PopElement();

                            writer.PushElement("tris");
                            writer.AddAttribute("type", "vm");
                            writer.AddValue(tris.ToArray());
                            writer.PopElement();
                        }
                    }
                }
            }

            // Closes the meshdata element.
            writer.PopElement();
        }

        /// <summary>
        /// Analytic sphere with only type and radius; ExportLightGeometry passes a tiny radius for
        /// point lights.
        /// </summary>
        private static void ExportSphere(AbstractWriter writer, double radius) {
            writer.AddAttribute("type", "sphere");
            writer.AddAttribute("radius", (float) radius);
        }

        /// <summary>
        /// Writes a parallelogram mesh spanned by sidea and sideb from the origin. Its corners are,
        /// in order, the origin, +a, +a+b and +b.
        /// </summary>
        private static void ExportPlane(AbstractWriter writer, Vec3f sidea, Vec3f sideb) {
            writer.AddAttribute("type", "mesh");
            writer.PushElement("meshdata");
            writer.AddAttribute("type", "inlinepacked");
            writer.AddParameter("numuvsets", "value", "1");

            float[] vertices = new float[3 * 4];

            var O = new Vec3f(0.0f);
            var s = O + sidea;
            var p = O + sidea + sideb;
            var t = O + sideb;

            // The corners' floats are copied back to back; len is a Vec3f buffer's float count, so
            // corner k starts at k*len.
            int len = O.FloatBuffer.Length;
            Array.Copy(O.FloatBuffer, 0, vertices, 0, len);
            Array.Copy(s.FloatBuffer, 0, vertices, len, len);
            Array.Copy(p.FloatBuffer, 0, vertices, 2 * len, len);
            Array.Copy(t.FloatBuffer, 0, vertices, 3 * len, len);

            // One normal taken from sidea ^ sideb, normalised and repeated for all four corners.
            var n = (sidea ^ sideb).Normalized;

            float[] normals = new[] {n.x, n.y, n.z, n.x, n.y, n.z, n.x, n.y, n.z, n.x, n.y, n.z};
            // Triangles 0-3-2 and 0-2-1 share the diagonal from the origin to the far corner. Type
            // v holds vertex indices only, with no material id.
            int[] tris = new[] {0, 3, 2, 0, 2, 1};

            writer.PushElement("vertices");
            writer.AddValue(vertices);
            writer.PopElement();

            writer.PushElement("normals");
            writer.AddValue(normals);
            writer.PopElement();

            // The uvs element is written empty, so the mesh has no texture coordinates.
            writer.PushElement("uvs");
            writer.PopElement();

            writer.PushElement("tris");
            writer.AddAttribute("type", "v");
            writer.AddValue(tris);
            writer.PopElement();

            writer.PopElement();
        }

        private static void ExportQuad(AbstractWriter writer, double width, double height) {
            writer.AddAttribute("type", "mesh");
            writer.PushElement("meshdata");
            writer.AddAttribute("type", "inlinepacked");
            writer.AddParameter("numuvsets", "value", "1");

            // Rectangle centred on the origin in the z=0 plane. Example: width 2 and height 1 give
            // corners (-1,-0.5), (1,-0.5), (1,0.5) and (-1,0.5).
            float[] vertices = new float[] {-(float) width * 0.5f, -(float) height * 0.5f, 0, (float) width * 0.5f, -(float) height * 0.5f, 0, (float) width * 0.5f, (float) height * 0.5f, 0, -(float) width * 0.5f, (float) height * 0.5f, 0};
            float[] normals = new[] {0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 1f};
            // Triangles 0-1-2 and 0-2-3 run counter-clockwise seen from +z, matching the +z
            // normals.
            int[] tris = new[] {0, 1, 2, 0, 2, 3};

            writer.PushElement("vertices");
            writer.AddValue(vertices);
            writer.PopElement();

            writer.PushElement("normals");
            writer.AddValue(normals);
            writer.PopElement();

            writer.PushElement("uvs");
            writer.PopElement();

            writer.PushElement("tris");
            writer.AddAttribute("type", "v");
            writer.AddValue(tris);
            writer.PopElement();

            writer.PopElement();
        }

        private static void ExportCylinder(AbstractWriter writer, double radius, double height) {
            writer.AddAttribute("type", "mesh");
            writer.PushElement("meshdata");
            writer.AddAttribute("type", "inlinepacked");
            writer.AddParameter("numuvsets", "value", "1");

            // Circle(radius) lies in the world XY plane at the origin, so the cylinder runs up +Z
            // for height. The mesh has 2 segments along the height and 10 around.
            var cylinder = Mesh.CreateFromCylinder(new Cylinder(new Circle(radius), height), 2, 10);
            cylinder.Faces.ConvertQuadsToTriangles();

            writer.PushElement("vertices");
            writer.AddValue(cylinder.Vertices.ToFloatArray());
            writer.PopElement();

            writer.PushElement("normals");
            // C# zero-fills the new array, which is sized by vertex count; the loop copies at most
            // one normal per vertex.
            float[] normals = new float[3 * cylinder.Vertices.Count];
            for (int i = 0; i < cylinder.Normals.Count && i < cylinder.Vertices.Count; i++) {
                normals[i * 3] = cylinder.Normals[i].X;
                normals[i * 3 + 1] = cylinder.Normals[i].Y;
                normals[i * 3 + 2] = cylinder.Normals[i].Z;
            }

            // Vertices beyond the normal count get explicit zero normals.
            if (cylinder.Normals.Count < cylinder.Vertices.Count) {
                for (int i = cylinder.Normals.Count; i < cylinder.Vertices.Count; i++) {
                    normals[i * 3] = 0f;
                    normals[i * 3 + 1] = 0f;
                    normals[i * 3 + 2] = 0f;
                }
            }

            writer.AddValue(normals);
            writer.PopElement();

            writer.PushElement("uvs");
            writer.PopElement();
            
            writer.PushElement("tris");
            writer.AddAttribute("type", "v");
            // ToIntArray(true) returns the faces as triangle vertex triples.
            writer.AddValue(cylinder.Faces.ToIntArray(true));
            writer.PopElement();

            writer.PopElement();
        }


        /// <summary>
        /// Yields the definition id of every instance among objects and, recursively, of instances
        /// nested in those definitions. An id can repeat, so callers apply Distinct. Iteration is
        /// lazy, and the recursion runs as the caller enumerates.
        /// </summary>
        private IEnumerable<Guid> FindUsedInstances(IEnumerable<RhinoObject> objects) {
            foreach (var obj in objects) {
                if (obj is InstanceObject) {
                    var def = (obj as InstanceObject).InstanceDefinition;

                    yield return def.Id;

                    // Recursively include nested usage
                    foreach (var inst in FindUsedInstances(def.GetObjects())) {
                        yield return inst;
                    }
                }
            }
        }
        
        private void ExportGeometries() {
            var geomWriter = GetWriter(ExportType.Geometry);
            if (geomWriter == null) {
                return;
            }

            // Export instance definition geometry
            var used_defs = FindUsedInstances(Document.Objects.Where(obj => ShouldExport(obj))).Distinct().Select(guid => Document.InstanceDefinitions.FindId(guid));

            foreach (var def in used_defs) {
                ExportGeometry(geomWriter, def.Name, def.GetObjects().Where(ro => AcceptedGeometryTypes.HasFlag(ro.ObjectType)));
            }

            // Export objects most likely reused
            var objects = Document.Layers.SelectMany(l => Document.Objects.FindByLayer(l)).Where(ro => ShouldExport(ro) && AcceptedGeometryTypes.HasFlag(ro.ObjectType));
            foreach (var obj in objects) {
                ExportGeometry(geomWriter, obj.Id.ToString(), new[] {obj});
            }
        }

        

        /// <summary>
        ///     Find an adaptative filepath based on given filepath.
        /// </summary>
        /// <param name="filepath">Given filepath.</param>
        /// <returns>NULL when file not found, otherwise the relevant path.</returns>
        private string ConsistentImageFilepath(string filepath) {
            // Making path absolute
            if (!string.IsNullOrWhiteSpace(filepath) && !File.Exists(filepath)) {
                // A missing file is looked up by its bare file name through the document's file
                // search. A found substitute is returned at once, without the extension check
                // below.
                string otherFilepath = Document.FindFile(Path.GetFileName(filepath));

                // File.Exists returns false for a null path, so a failed search also ends here.
                if (!File.Exists(otherFilepath)) {
                    RhinoApp.WriteLine("Warning : texture not exported, file not found at " + filepath);
                    return null;
                }

                RhinoApp.WriteLine("Warning : texture file not found at " + filepath + ", instead use " + otherFilepath);
                return otherFilepath;
            }

            // A blank path skips every check and is returned unchanged.
            if (!string.IsNullOrWhiteSpace(filepath)) {
                // The extension is compared lowercased and without dots, so Photo.JPG gives jpg.
                string extension = Path.GetExtension(filepath).Replace(".", string.Empty).ToLower();

                // Without a supported-extension list in the schema, every extension passes, and
                // the warning is printed once per exporter.
                if (WarnedAboutImageExtensions == false && Schema.SupportedImageExtensions == null) {
                    RhinoApp.WriteLine($@"Warning : Can not find supported image extensions in Ocean schema.
                  Please, verify that image formats that you export are supported by Ocean version {Schema.Version}.");
                    WarnedAboutImageExtensions = true;
                }

                else if (Schema.SupportedImageExtensions != null && !Schema.SupportedImageExtensions.Contains(extension)) {
                    // Once the list exists, a file with no extension is refused.
                    if (string.IsNullOrWhiteSpace(extension)) {
                        RhinoApp.WriteLine($"Warning : texture not exported, '{filepath}' has no recognized extension.");
                        return null;
                    }

                    RhinoApp.WriteLine($"Warning : texture not exported, '{extension}' image format not supported by Ocean version {Schema.Version}.");
                    return null;
                }
            }

            // Normal case
            return filepath;
        }

        /// <summary>
        /// Returns the embedded name for filepath, allocating one on first use; a path already
        /// registered gets back the name it was given.
        /// </summary>
        private string EmbedImage(string filepath) {
            string abspath = Path.GetFullPath(filepath);

            if (!ImagesToEmbed.ContainsKey(abspath)) {
                // Find an appropriate name
                string embeddedImageName = Path.GetFileNameWithoutExtension(abspath);
                // Names collide when different folders hold files with the same base name. The
                // suffix is one more than the number of names already starting with the base name
                // and <. Example: a second wood.png becomes wood<1>, a third wood<2>.
                if (ImagesToEmbed.ContainsValue(embeddedImageName)) {
                    // Count collisions
                    var count = ImagesToEmbed.Values.Count(value => value.StartsWith(embeddedImageName + "<")) + 1;
                    embeddedImageName += $"<{count}>";
                }

                // ExportEmbeddedImages later reads this entry to write the file's bytes under the
                // name.
                ImagesToEmbed.Add(abspath, embeddedImageName);
            }

            return ImagesToEmbed[abspath];
        }

        private enum ExportImageOption { LinkToEmbedded, LinkToFilepath }
        
        
        /// <summary>
        ///     Create an image node
        /// </summary>
        /// <param name="name">Image name</param>
        /// <param name="filepath">Textre filepath on disk</param>
        /// <param name="option">Export option to use ("embed", or "link")</param>
        private XmlElement CreateImageNode(string name, string filepath, ExportImageOption option) {
            // The node below is built from the checked path, which may be a substitute found by
            // the search when filepath is missing.
            var path = ConsistentImageFilepath(filepath);
            if (path == null) {
                return null;
            }
            
            var info = new NodeCreationInfo
            {
                Class = "image",
                Name = name
            };

            // With the embedded option, the node links to ImagePrefix plus the embedded name, and
            // EmbedImage queues the file for ExportEmbeddedImages.
            if (option == ExportImageOption.LinkToEmbedded) {
                info.Type = "linked";
                info.Parameters.Add("target", ImagePrefix + EmbedImage(path));

                // Each call builds its node in its own new XmlDocument.
                return Schema.CreateNode(new XmlDocument(), info);
            }
            
            if (option == ExportImageOption.LinkToFilepath) {
                var absolute = path;

                // use relative path if possible
                if (!string.IsNullOrWhiteSpace(OutputDirectory) && Utility.IsParent(absolute, OutputDirectory)) {
                    absolute = Utility.RelativePath(absolute, OutputDirectory);
                }

                info.Type = "file";
                info.Parameters.Add("path", absolute);

                return Schema.CreateNode(new XmlDocument(), info);
            }


            return null;
        }

        /// <summary>
        ///     Create an image node
        /// </summary>
        /// <param name="name">Image name</param>
        /// <param name="filepath">Textre filepath on disk</param>
        private XmlElement CreateImageNode(string name, string filepath) {
            // Filter.EmbedImages chooses the option for every caller of this two-argument form.
            if (Configuration.Filter.EmbedImages) {
                return CreateImageNode(name, filepath, ExportImageOption.LinkToEmbedded);
            }

            return CreateImageNode(name, filepath, ExportImageOption.LinkToFilepath);
        }

        private void PushImage(AbstractWriter writer, string name, string filepath, ExportImageOption option) {
            writer.WriteXML(CreateImageNode(name, filepath, option));
        }

        private void PushImage(AbstractWriter writer, string name, string filepath) {
            writer.WriteXML(CreateImageNode(name, filepath));
        }

        /// <summary>
        /// Writes one embedded image element named ImagePrefix plus name, which matches the link
        /// target CreateImageNode built for it.
        /// </summary>
        public void ExportEmbeddedImage(AbstractWriter writer, string name, string filepath) {
            if (!File.Exists(filepath)) {
                RhinoApp.WriteLine("Warning : embedding image failed, can not find file at " + filepath);
                return;
            }

            writer.PushElement("image");
            writer.AddAttribute("type", "embedded");
            writer.AddAttribute("name", ImagePrefix + name);

            // Any exception from reading or writing is reported. PopElement in finally keeps the
            // writer's element nesting balanced either way.
            try {
                writer.AddValue(File.ReadAllBytes(filepath));
            }

            catch {
                RhinoApp.WriteLine("Warning : embedding image at " + filepath + " failed, writer failed.");
            }

            finally {
                writer.PopElement();
            }
        }

        /// <summary>
        /// Writes each queued image once, then empties the queue. With no image writer it returns
        /// before the reset, leaving the queue as it was.
        /// </summary>
        public void ExportEmbeddedImages() {
            if (Configuration.Filter.EmbedImages) {
                var imageWriter = GetWriter(ExportType.Image);
                if (imageWriter == null) {
                    return;
                }

                // Write images needed
                foreach (var image_pair in ImagesToEmbed) {
                    var imageName = image_pair.Value;
                    var filepath = image_pair.Key;

                    ExportEmbeddedImage(imageWriter, imageName, filepath);
                }
            }

            ImagesToEmbed = new Dictionary<string, string>();
        }


        /// <summary>
        /// One placed geometry: the name of the geometry element it links to, a world transform in
        /// model units, and the layer used for grouping.
        /// </summary>
        private class OceanInstance {
            public string GeometryName;

            public Transform Transform = Transform.Identity;
            /// <summary>
            /// RegisterInstances sets a layer for every instance it creates.
            /// </summary>
            public int LayerIndex = -1;
            public string Material;
        }

        /// <summary>
        /// Tree node holding the instances that share one layer path; its subgroups hold deeper
        /// paths.
        /// </summary>
        private class OceanGroup {
            public Ocean.Core.Path Layer;
            public List<OceanInstance> Instances = new List<OceanInstance>();
            public List<OceanGroup> SubGroups = new List<OceanGroup>();

            /// <summary>
            /// Inserts group into this subtree and reports whether it was accepted. It returns
            /// false when group.Layer.IsForeignParent(Layer) holds or
            /// Layer.IsForeignParent(group.Layer) does not. A direct child path is added or merged,
            /// and a deeper one is offered to each child in turn; if no child takes it, it is
            /// wrapped and added here.
            /// </summary>
            public bool AddGroup(OceanGroup group) {
                if (group.Layer.IsForeignParent(Layer) || !Layer.IsForeignParent(group.Layer)) {
                    return false;
                }

                if (Layer.IsDirectParent(group.Layer)) {
                    var same = SubGroups.FirstOrDefault(g => g.Layer == group.Layer);
                    if (same == null) {
                        SubGroups.Add(group);
                    }

                    else {
                        // Merging moves the instances and re-inserts the subgroups under the
                        // existing child, so one path never appears twice among the direct
                        // children.
                        same.Instances.AddRange(group.Instances);

                        foreach (var subgroup in group.SubGroups) {
                            same.AddGroup(subgroup);
                        }
                    }

                    return true;
                }

                foreach (var parent in SubGroups) {
                    if (parent.AddGroup(group)) {
                        return true;
                    }
                }

                // Each pass wraps the group built so far, so the last element of Parents() becomes
                // the outermost group added here.
                var g = group;
                foreach (var parent in group.Layer.Parents()) {
                    g = new OceanGroup
                    {
                        Layer = parent,
                        SubGroups = {g}
                    };
                }

                SubGroups.Add(g);
                return true;
            }
        }

        /// <summary>
        /// Builds the group forest. An instance whose path equals an existing root's joins that
        /// root, and a root path starts a new root. Any deeper path is offered to the roots through
        /// AddGroup; if none accepts, a new root for path.Root is created and the group placed
        /// under it.
        /// </summary>
        private IEnumerable<OceanGroup> MakeGroups(IEnumerable<OceanInstance> instances) {
            var roots = new List<OceanGroup>();

            foreach (var instance in instances) {
                var path = (Ocean.Core.Path)RhinoUtil.MakePath(Document, instance.LayerIndex);

                var sameLayer = roots.FirstOrDefault(g => g.Layer == path);

                if (sameLayer != null) {
                    sameLayer.Instances.Add(instance);
                }

                else {
                    var newGroup = new OceanGroup
                    {
                        Layer = path,
                        Instances = {instance}
                    };

                    if (path.IsRoot) {
                        roots.Add(newGroup);
                    }

                    else {
                        bool done = false;
                        // The group is offered to every root; the loop does not stop at the first
                        // one that accepts.
                        foreach (var parent in roots) {
                            if (parent.AddGroup(newGroup)) {
                                done = true;
                            }
                        }

                        if (!done) {
                            var newRoot = new OceanGroup {Layer = path.Root};
                            newRoot.AddGroup(newGroup);
                            roots.Add(newRoot);
                        }
                    }
                }
            }

            return roots;
        }

        /// <summary>
        /// Writes the group's path as l0, l1 and so on, then its instances, then its subgroups
        /// recursively, so the XML nesting mirrors the layer tree.
        /// </summary>
        private void ExportGroup(AbstractWriter writer, OceanGroup group) {
            writer.PushElement("group");

            int i = 0;
            foreach (var elt in group.Layer.Elements) {
                writer.AddAttribute("l" + i++, elt);
            }

            foreach (var instance in group.Instances) {
                ExportInstance(writer, instance);
            }

            foreach (var subgroup in group.SubGroups) {
                ExportGroup(writer, subgroup);
            }

            writer.PopElement();
        }

        private void ExportInstance(AbstractWriter writer, OceanInstance instance) {
            writer.PushElement("instance");
            writer.AddAttribute("geometry", instance.GeometryName);

            // An identity transform writes no matrix or translate elements. Otherwise the
            // upper-left 3x3 goes in a matrix element, rows M0x, M1x and M2x, and the last column
            // in a translate element.
            if (instance.Transform != Transform.Identity) {
                writer.PushElement("transform");
                writer.AddAttribute("type", "matrix");
                writer.AddAttribute("values", new[] {
                    (float)instance.Transform.M00, (float)instance.Transform.M01, (float)instance.Transform.M02,
                    (float)instance.Transform.M10, (float)instance.Transform.M11, (float)instance.Transform.M12,
                    (float)instance.Transform.M20, (float)instance.Transform.M21, (float)instance.Transform.M22
                });
                writer.PopElement();

                writer.PushElement("transform");
                writer.AddAttribute("type", "translate");
                writer.AddAttribute("values", new[] {
                    (float)instance.Transform.M03,
                    (float)instance.Transform.M13,
                    (float)instance.Transform.M23
                });
                writer.PopElement();
            }

            // Every instance gets a scale element with Scale, whether or not its transform is the
            // identity.
            writer.PushElement("transform");
            writer.AddAttribute("type", "scale");
            writer.AddAttribute("values", (float)Scale);
            writer.PopElement();
            writer.PopElement();
        }

        /// <summary>
        /// Lazily yields one OceanInstance per placed geometry. Each block instance yields its
        /// definition, when that definition holds accepted geometry, and everything nested in it;
        /// then each exportable geometry object among objects yields one.
        /// </summary>
        private IEnumerable<OceanInstance> RegisterInstances(IEnumerable<RhinoObject> objects, Transform parentTransform, int parentLayerIndex = -1) {
            var all = objects.ToList();
            var instances = all.Where(ro => ro is InstanceObject).Select(ro => ro as InstanceObject);

            // IsInstanceDefinitionObject excludes objects that live inside definitions. Their
            // geometry is already part of the definition's element, placed by the enclosing
            // instance.
            IEnumerable<RhinoObject> geometryObject = all.Where(ro => !(ro is InstanceObject))
                                                         .Where(ro => ShouldExport(ro) && AcceptedGeometryTypes.HasFlag(ro.ObjectType) && !ro.Attributes.IsInstanceDefinitionObject);

            foreach (var instance in instances) {
                var def = instance.InstanceDefinition;
                // Transforms compose from the outside in, parent times this instance. Example: an
                // instance moved by (5,0,0) inside one moved by (10,0,0) ends at (15,0,0).
                var current = parentTransform * instance.InstanceXform;
                // The outermost instance's layer is passed down, so nested instances are grouped
                // on that layer rather than their own.
                int layerIndex = parentLayerIndex >= 0 ? parentLayerIndex : instance.Attributes.LayerIndex;
                var subobjects = def.GetObjects();

                // A definition with no accepted geometry yields no instance, since ExportGeometry
                // wrote no element for it. Its nested instances are still visited.
                if (subobjects.Any(sub => AcceptedGeometryTypes.HasFlag(sub.ObjectType))) {
                    yield return new OceanInstance {
                        GeometryName = def.Name,
                        LayerIndex = layerIndex,
                        Transform = current,
                        Material = instance.RenderMaterial?.Name
                    };
                }

                // Nested objects are walked with the composed transform and the inherited layer.
                var subInstances = RegisterInstances(subobjects.AsEnumerable(), current, layerIndex);
                foreach (var subinstance in subInstances) {
                    yield return subinstance;
                }
            }

            foreach (var rhinoObject in geometryObject) {
                var mod = Transform.Identity;
                // A sphere's geometry is written at the origin with only a radius, so its centre
                // is restored here as a translation.
                if (RhinoUtil.IsSphere(rhinoObject)) {
                    mod = Transform.Translation((Vector3d)RhinoUtil.GetSphere(rhinoObject).Center);
                }

                // The Id string matches the geometry name ExportGeometries gave this object, and
                // the object keeps its own layer.
                yield return new OceanInstance {
                    GeometryName = rhinoObject.Id.ToString(),
                    LayerIndex = rhinoObject.Attributes.LayerIndex,
                    Transform = parentTransform * mod,
                    Material = rhinoObject.RenderMaterial?.Name
                };
            }
        }

        private void ExportInstances() {
            var instanceWriter = GetWriter(ExportType.Instance);
            if (instanceWriter == null) {
                return;
            }

            List<OceanInstance> instances = new List<OceanInstance>();

            // With the selected-only filter only selected objects are walked; otherwise every
            // object is walked, layer by layer.
            if (Configuration.Filter.Selected) {
                IEnumerable<RhinoObject> selectedObjects = Document.Objects.GetSelectedObjects(false, false);
                instances = RegisterInstances(selectedObjects, Transform.Identity).ToList();
            }

            else {
                instances = RegisterInstances(Document.Layers.SelectMany(l => Document.Objects.FindByLayer(l)), Transform.Identity).ToList();
            }

            var groups = MakeGroups(instances);

            foreach (var group in groups) {
                ExportGroup(instanceWriter, group);
            }
        }

        /// <summary>
        /// Writes an instrument for one viewport: an orthographic camera for parallel projection,
        /// otherwise an ideal rectangular camera. Position, directions, resolution and a
        /// post-processing output follow.
        /// </summary>
        private void ExportView(AbstractWriter writer, string name, ViewportInfo info, int width, int height, float sensor_width) {
            writer.PushElement("instrument");
            writer.AddAttribute("name", name);

            if (info.IsParallelProjection) {
                writer.AddAttribute("type", "orthocam");
                // The frustum sizes are in model units and are multiplied by Scale, like
                // positions.
                writer.AddParameter("prm", "width", (float)info.FrustumWidth * (float)Scale);
                writer.AddParameter("prm", "height", (float)info.FrustumHeight * (float)Scale);
            }

            else {
                writer.AddAttribute("type", "idealrectcam");
                writer.AddParameter("prm", "fnumber", "32");
                writer.AddParameter("prm", "sensor_ar", (float)info.FrustumAspect);
                writer.AddParameter("prm", "sensor_width", sensor_width);
                // Focal length = lens length × 0.001 × sensor_width / (0.024 × aspect, with the
                // aspect at least 1). Example: lens 50, aspect 1.5 and sensor_width 0.036 give 50
                // × 0.001 × 0.036 / 0.036 = 0.05. When sensor_width comes from the same aspect, as
                // it does for the document's views, the ratio is 1.
                writer.AddParameter("prm", "focallength", (float)info.Camera35mmLensLength * 0.001f * sensor_width / (0.024f * (float)Math.Max(info.FrustumAspect, 1)));
                // Focus distance is the camera-to-target length, scaled by Scale.
                writer.AddParameter("prm", "focusdistance", (float)(info.TargetPoint - info.CameraLocation).Length * (float)Scale);
            }

            writer.AddParameter("prm", "pos", (new Vec3f(info.CameraLocation.X, info.CameraLocation.Y, info.CameraLocation.Z) * (float)Scale).ToString());
            // The view direction is CameraZ negated and normalised; up comes from CameraY.
            writer.AddParameter("prm", "forwards", (new Vec3f(-info.CameraZ.X, -info.CameraZ.Y, -info.CameraZ.Z).Normalized).ToString());
            writer.AddParameter("prm", "up", (new Vec3f(info.CameraY.X, info.CameraY.Y, info.CameraY.Z).Normalized).ToString());
            writer.AddParameter("prm", "shutter", "0.01");
            writer.AddParameter("prm", "xresolution", width);
            writer.AddParameter("prm", "yresolution", height);

            writer.PushElement("output");
            writer.AddAttribute("name", "postprocessing");
            writer.AddAttribute("type", "rgbimage");
            // The first filter is a fixed gain when InstrumentFixedGain is set, otherwise a
            // histogram auto-gain.
            writer.AddParameter("filter", new IOAttribute("name", "#"), new IOAttribute("type", Configuration.InstrumentFixedGain ? "gain" : "histogramautogain"));
            writer.AddParameter("filter", new IOAttribute("name", "#"), new IOAttribute("type", "noisekiller"));
            writer.AddParameter("filter", new IOAttribute("name", "#"), new IOAttribute("type", "reinhardglobal"));
            writer.PopElement();

            writer.PopElement();
        }

        private void ExportInstruments() {
            var instrumentWriter = GetWriter(ExportType.Instrument);
            if (instrumentWriter == null) {
                return;
            }

            // Current-viewport mode writes only the active view. Otherwise every view is written,
            // and then every named view.
            if (Configuration.Filter.CurrentViewport) {
                var view = Document.Views.ActiveView;

                // With the suffix option off, the active view keeps its bare name; ExportSetups
                // references it by the same name.
                ExportView(instrumentWriter, Configuration.Filter.SuffixViewport ? ViewportPrefix + view.ActiveViewport.Name : view.ActiveViewport.Name, new ViewportInfo(view.ActiveViewport), view.ActiveViewport.Size.Width, view.ActiveViewport.Size.Height,
                           0.024f * (float)Math.Max(view.ActiveViewport.FrustumAspect, 1.0));
            }

            else {
                foreach (var view in Document.Views) {
                    // Here every view gets ViewportPrefix, whatever SuffixViewport says. The
                    // sensor width is 0.024 × aspect but never below 0.024: aspect 1.5 gives
                    // 0.036, and aspect 0.75 gives 0.024.
                    ExportView(instrumentWriter, ViewportPrefix + view.ActiveViewport.Name, new ViewportInfo(view.ActiveViewport), view.ActiveViewport.Size.Width, view.ActiveViewport.Size.Height,
                               0.024f * (float)Math.Max(view.ActiveViewport.FrustumAspect, 1.0));
                }

                // Loading ocean's named viewports
                var oceanNamedViewports = new Dictionary<string, Dictionary<string, float>>();

                // Instruments of type view that Ocean stored in the document supply a resolution
                // and a sensor width for each name. For a repeated name, Remove then Add keeps the
                // last one.
                foreach (XmlElement elem in Storage.FindAllElements("instrument")) {
                    if (elem.GetAttribute("type") == "view") {
                        string name = elem.GetAttribute("name");
                        var oceanViewport = new Instrument();
                        oceanViewport.parseXml(elem.OuterXml, 1.0);

                        var viewportInfo = new Dictionary<string, float>();
                        int height = oceanViewport.Height;
                        int width = oceanViewport.Width;
                        viewportInfo.Add("height", height);
                        viewportInfo.Add("width", width);
                        float sensorWidth = (float)oceanViewport.Sensor_width;
                        viewportInfo.Add("sensor_width", sensorWidth);

                        oceanNamedViewports.Remove(name);
                        oceanNamedViewports.Add(name, viewportInfo);
                    }
                }

                // A named view with stored Ocean data reuses its width, height and sensor width
                // under OceanViewportPrefix. Any other named view gets a width of 1024, a height
                // from its aspect and a sensor width of 0.024, under NamedViewportPrefix.
                foreach (var view in Document.NamedViews) {
                    // Collect parameters
                    int width;
                    int height;
                    float sensorWidth = 0.024f;
                    string suffix;

                    // Misses information search in ocean's storage
                    if (oceanNamedViewports.ContainsKey(view.Name)) {
                        width = (int)oceanNamedViewports[view.Name]["width"];
                        height = (int)oceanNamedViewports[view.Name]["height"];
                        sensorWidth = oceanNamedViewports[view.Name]["sensor_width"];
                        suffix = OceanViewportPrefix;
                    }

                    // Creation
                    else {
                        width = 1024;
                        // Example: aspect 1.6 gives 1024 / 1.6 = 640. The cast truncates, so
                        // aspect 1.5 gives 682.
                        height = (int)(1024.0 / view.Viewport.FrustumAspect);
                        suffix = NamedViewportPrefix;
                    }

                    // Write version
                    ExportView(instrumentWriter, suffix + view.Name, view.Viewport, width, height, sensorWidth);
                }
            }
        }

        /// <summary>
        /// Writes a layer element with name, visibility and a linked render material, followed by
        /// its children in sorted order. A deleted layer is skipped together with its whole
        /// subtree.
        /// </summary>
        public void ExportLayer(AbstractWriter writer, Layer layer) {
            if (layer.IsDeleted) {
                return;
            }

            writer.PushElement("layer");
            writer.AddAttribute("name", layer.Name);
            writer.AddAttribute("visible", layer.IsVisible ? "true" : "false");

            if (layer.RenderMaterial != null) {
                writer.PushElement("material");
                writer.AddAttribute("type", "linked");
                writer.AddAttribute("name", "material");
                // TargetMaterial records the render material's name, so ExportMaterials keeps it
                // under the default filter.
                writer.AddAttribute("target", TargetMaterial(layer.RenderMaterial));
                writer.PopElement();
            }

            if (layer.GetChildren() != null) {
                ExportSortedLayers(writer, layer.GetChildren().ToList());
            }

            writer.PopElement();
        }

        public void ExportSortedLayers(AbstractWriter writer, List<Layer> layers) {
            var indices = new List<KeyValuePair<int, int>>();

            foreach (var layer in layers) {
                indices.Add(new KeyValuePair<int, int>(layer.SortIndex, layer.Index));
            }

            // Orders by SortIndex, then fetches each layer again from the layer table by Index.
            // OrderBy is stable, so equal sort indices keep list order.
            var sortedIndices = indices.OrderBy(x => x.Key).ToList().Select(x => x.Value).ToList();

            foreach (int i in sortedIndices) {
                ExportLayer(writer, Document.Layers[i]);
            }
        }

        public void ExportLayers(AbstractWriter writer) {
            var roots = new List<Layer>();
            foreach (Layer layer in Document.Layers) {
                // Layers with an empty parent id are the roots; their children are written by the
                // recursion inside each parent.
                if (layer.ParentLayerId == Guid.Empty) {
                    roots.Add(layer);
                }
            }

            ExportSortedLayers(writer, roots);
        }

        /// <summary>
        ///     Current layer state export
        /// </summary>
        /// <param name="writer">Writer to use while exporting</param>
        /// <param name="layersetName">Name of the layerset</param>
        private void ExportCurrentLayerState(AbstractWriter writer, string layersetName = "layers") {
            // Schemas with a major version below 10 get a layerset element, later ones a layer
            // element, with the same content.
            if (Schema.Version.Major < 10) {
                writer.PushElement("layerset");
            }

            else {
                writer.PushElement("layer");
            }

            writer.AddAttribute("name", layersetName);
            ExportLayers(writer);
            writer.PopElement();
        }

        private void ExportLayerSets() {
            // Prioritize current layer state
            if (Configuration.Filter.CurrentLayerstate) {
                // When the current layer state is preferred, no named states are written; each
                // setup still carries the current state.
                return;
            }

            // Not available for ocean versions < 5
            if (Schema.Version.Major < 5) {
                return;
            }

            // Check existence of layer set writer
            var layersetWriter = GetWriter(ExportType.Layerset);
            if (layersetWriter == null) {
                return;
            }

            // Save current layer state for restoration
            NamedLayerStateTable namedLayerStates = Document.NamedLayerStates;
            // A fresh GUID names the temporary state that keeps the live layer settings; the loop
            // skips it, and it is deleted afterwards.
            string selfsaveLayerState = Guid.NewGuid().ToString();
            namedLayerStates.Save(selfsaveLayerState);

            // Export each layer state from Named layer states in rhino.
            foreach (string name in namedLayerStates.Names) {
                if (name != selfsaveLayerState) {
                    // Restoring applies each state to the document's layers, and
                    // ExportCurrentLayerState reads them from the live table. That is why the
                    // current state is saved first.
                    namedLayerStates.Restore(name, RestoreLayerProperties.All);
                    ExportCurrentLayerState(layersetWriter, LayerStatePrefix + name);
                }
            }

            // Restore layer state
            namedLayerStates.Restore(selfsaveLayerState, RestoreLayerProperties.All);
            // Restore before Delete returns the layers to their pre-export settings and then
            // removes the temporary entry.
            namedLayerStates.Delete(selfsaveLayerState);
        }


        /// <summary>
        /// Writes the emitting geometry for a light. A linear light gets a thin cylinder as long as
        /// the light, a point light a tiny sphere, a rectangular light its real rectangle and a
        /// spot light a tiny quad. The geometry links the light material as id 0 on the light's
        /// layer.
        /// </summary>
        private void ExportLightGeometry(AbstractWriter writer, LightObject light, string geometryName, string lightName) {
            writer.PushElement("geometry");
            writer.AddAttribute("name", geometryName);

            if (light.LightGeometry.IsLinearLight) {
                // Only the magnitude of the length vector is used; ExportLightInstance rotates +Z
                // toward the light direction.
                ExportCylinder(writer, 1e-5f, light.LightGeometry.Length.Length);
            }

            else if (light.LightGeometry.IsPointLight) {
                ExportSphere(writer, 1e-5f);
            }

            else if (light.LightGeometry.IsRectangularLight) {
                // The rectangle starts at the origin, which the instance translates to the light's
                // Location. Rectangular lights are not rotated, so the width and length vectors
                // keep their world orientation.
                ExportPlane(writer, light.LightGeometry.Width.ToVec3f(), light.LightGeometry.Length.ToVec3f());
            }

            else if (light.LightGeometry.IsSpotLight) {
                ExportQuad(writer, 1e-5f, 1e-5f);
            }

            writer.PushElement("material");
            writer.AddAttribute("name", "material");
            writer.AddAttribute("type", "linked");
            writer.AddAttribute("id", 0);
            // The target is the material name that ExportLightMaterial writes.
            writer.AddAttribute("target", lightName);
            writer.PopElement();

            writer.PushElement("layer");
            writer.AddAttribute("matid", 0);
            int localLayerPath = 0;

            foreach (string str in ((Ocean.Core.Path)RhinoUtil.MakePath(Document, light.Attributes.LayerIndex)).Elements) {
                writer.AddAttribute("l" + localLayerPath++, str);
            }

            writer.PopElement();
            writer.PopElement();
        }

        /// <summary>
        /// Writes a generic material named lightName holding an emitter and a black BSDF. The
        /// emitter comes from the Ocean data stored with the light when present, otherwise it is
        /// built from the Rhino light.
        /// </summary>
        private void ExportLightMaterial(AbstractWriter writer, LightObject light, string lightName) {
            // Look for instrument
            XmlElement emitter = null;

            // Look for Ocean's lights
            if (light.UserDictionary.ContainsKey(Keys.LightItemField)) {
                Guid guid = Guid.Empty;
                light.UserDictionary.TryGetGuid(Keys.LightItemField, out guid);
                var lightItem = Storage.Get(guid);

                XmlElement lightElement = lightItem.Document.DocumentElement;
                // Renamed to emitter, the name of the fixed child slot it fills below.
                lightElement.SetAttribute("name", "emitter");

                // Check if an update is needed
                if (lightElement.GetAttribute("type") == "softcone") {
                    XmlElement tanfullNode = lightElement.SelectSingleNode("scalarshader[@name='tanfull']") as XmlElement;
                    XmlElement tanfalloffNode = lightElement.SelectSingleNode("scalarshader[@name='tanfalloff']") as XmlElement;

                    if (tanfullNode != null && tanfalloffNode != null) {
                        tanfullNode.SetAttribute("value", Math.Tan(light.LightGeometry.HotSpot * light.LightGeometry.SpotAngleRadians).ToString());
                        tanfalloffNode.SetAttribute("value", Math.Tan(light.LightGeometry.SpotAngleRadians).ToString());
                    }
                }

                // These directional emitter types get forward as the unitised light direction and
                // right as PerpendicularDirection × forward.
                if (new[] {"softcone", "spherical_ies", "planar_ies"}.Contains(lightElement.GetAttribute("type"))) {
                    var pos = light.LightGeometry.Location;
                    var fwd = light.LightGeometry.Direction;
                    var perp = light.LightGeometry.PerpendicularDirection;
                    fwd.Unitize();
                    var right = Vector3d.CrossProduct(perp, fwd);
                    lightElement.SetAttribute("forward", fwd.ToVec3f().ToString());
                    lightElement.SetAttribute("right", right.ToVec3f().ToString());
                }

                var document = new XmlDocument();
                emitter = Schema.CreateNode(document, new NodeCreationInfo
                {
                    Name = lightName,
                    Class = "material",
                    Type = "generic",
                    FixedChildren = {
                        {
                            "emitter", lightElement
                        },
                        {
                            "bsdf",
                            new NodeCreationInfo
                            {
                                Name = "bsdf",
                                Class = "bsdf",
                                Type = "black"
                            }
                        }
                    }
                });
            }

            // Standard case for rhino's lights
            else {
                var colorspec = new NodeCreationInfo
                {
                    Name = "base",
                    Class = "spectrum",
                    Type = "rgb",
                    Parameters = {
                        {"rgb", ((Vec3f)light.LightGeometry.Diffuse).ToString()},
                        {"gamma", "2.2"}
                    }
                };

                var document = new XmlDocument();
                // A spot light gets a softcone emitter with the tangent rule above, and any other
                // light a lambertian one. The luminous flux is Intensity × 10, so 0.5 gives 5.
                var emitnode = new NodeCreationInfo
                {
                    Name = "emitter",
                    Class = "emitter",
                    Type = light.LightGeometry.IsSpotLight ? "softcone" : "lambertian",
                    Parameters = {
                        {"metric", "custom"},
                        {"quantity", "lumflux"},
                        {
                            "value", (light.LightGeometry.Intensity * 10.0).ToString()
                        }
                    },
                    FixedChildren = {
                        {"base", colorspec}
                    }
                };

                if (light.LightGeometry.IsSpotLight) {
                    emitnode.FixedChildren.Add("tanfull", new NodeCreationInfo
                    {
                        Class = "scalarshader",
                        Name = "tanfull",
                        Type = "uniform",
                        Parameters = {
                            {
                                "value", Math.Tan(light.LightGeometry.HotSpot * light.LightGeometry.SpotAngleRadians).ToString()
                            }
                        }
                    });

                    emitnode.FixedChildren.Add("tanfalloff", new NodeCreationInfo
                    {
                        Class = "scalarshader",
                        Name = "tanfalloff",
                        Type = "uniform",
                        Parameters = {
                            {
                                "value", Math.Tan(light.LightGeometry.SpotAngleRadians).ToString()
                            }
                        }
                    });
                }

                emitter = Schema.CreateNode(document, new NodeCreationInfo
                {
                    Name = lightName,
                    Class = "material",
                    Type = "generic",
                    FixedChildren = {
                        {
                            "emitter", emitnode
                        },
                        {
                            "bsdf",
                            new NodeCreationInfo
                            {
                                Name = "bsdf",
                                Class = "bsdf",
                                Type = "black"
                            }
                        }
                    }
                });
            }

            writer.WriteXML(emitter);
        }

        /// <summary>
        /// Places the light geometry: it rotates +Z onto the light direction, except for
        /// rectangular lights, then translates to the light's location. The element layout is the
        /// one ExportInstance uses, but the matrix and translate elements are always written.
        /// </summary>
        private void ExportLightInstance(AbstractWriter writer, LightObject light, string lightName) {
            writer.PushElement("instance");
            writer.AddAttribute("geometry", lightName);

            var rot = Transform.Identity;
            if (!light.LightGeometry.IsRectangularLight) {
                rot = Transform.Rotation(new Vector3d(0.0, 0.0, 1.0), light.LightGeometry.Direction, new Point3d(0.0, 0.0, 0.0));
            }

            // Translation times rotation applies the rotation first, so the geometry turns about
            // its own origin before it moves.
            var instTransf = Transform.Translation(light.LightGeometry.Location.X, light.LightGeometry.Location.Y, light.LightGeometry.Location.Z) * rot;

            writer.PushElement("transform");
            writer.AddAttribute("type", "matrix");
            writer.AddAttribute("values", new[] {
                (float)instTransf.M00, (float)instTransf.M01, (float)instTransf.M02,
                (float)instTransf.M10, (float)instTransf.M11, (float)instTransf.M12,
                (float)instTransf.M20, (float)instTransf.M21, (float)instTransf.M22
            });
            writer.PopElement();

            writer.PushElement("transform");
            writer.AddAttribute("type", "translate");
            writer.AddAttribute("values", new[] {
                (float)instTransf.M03,
                (float)instTransf.M13,
                (float)instTransf.M23
            });
            writer.PopElement();

            writer.PushElement("transform");
            writer.AddAttribute("type", "scale");
            writer.AddAttribute("values", (float)Scale);
            writer.PopElement();
            writer.PopElement();
        }

        private void ExportLights() {
            var lightWriter = GetWriter(ExportType.Light);
            if (lightWriter == null) {
                return;
            }

            int light_index = 0;
            foreach(var light in Document.Lights) { 
                // Sun and directional lights are skipped here, because ExportEnvironments turns
                // them into environments.
                if (ShouldExport(light) && !light.LightGeometry.IsSunLight && !light.LightGeometry.IsDirectionalLight) {
                    // Only unnamed lights use up light_index. Example: the first unnamed point
                    // light gives material rhino-objects/lights/light-0 and geometry
                    // rhino-objects/lights/light-0-omni.
                    var lightName = LightMaterialPrefix + (string.IsNullOrEmpty(light.Name) ? $"light-{light_index++}" : light.Name);

                    string suffix = "geometry";
                    if (light.LightGeometry.IsLinearLight) {
                        suffix = "linear";
                    }

                    else if (light.LightGeometry.IsPointLight) {
                        suffix = "omni";
                    }

                    else if (light.LightGeometry.IsRectangularLight) {
                        suffix = "area";
                    }

                    else if (light.LightGeometry.IsSpotLight) {
                        suffix = "spot";
                    }

                    var geometryName = lightName + "-" + suffix;
                    ExportLightGeometry(lightWriter, light, geometryName, lightName);
                    // The instance receives the geometry name, not the material name, so it links
                    // to the geometry written just above.
                    ExportLightInstance(lightWriter, light, geometryName);
                    ExportLightMaterial(lightWriter, light, lightName);
                }
            }
        }

        /// <summary>
        /// Returns the name the geometry links to and records it for ExportMaterials. A null or
        /// unnamed material maps to default and is not recorded.
        /// </summary>
        private string TargetMaterial(Rhino.DocObjects.Material mat) {
            if (mat == null || string.IsNullOrEmpty(mat.Name)) {
                return "default";
            }

            var target = mat.Name;
            targetedMaterials.Add(target);

            return target;
        }

        /// <summary>
        /// Works the same way for render materials, which go into a separate set that filters only
        /// render materials.
        /// </summary>
        private string TargetMaterial(RenderMaterial mat) {
            if (mat == null || string.IsNullOrEmpty(mat.Name)) {
                return "default";
            }

            var target = mat.Name;
            targetedRenderMaterials.Add(target);

            return target;
        }

        /// <summary>
        /// Returns null unless the texture's full path names an existing file. The scales are the
        /// lengths of the first two rows of the UVW transform, so row (2,0,0) gives UScale 2.
        /// </summary>
        private Texture ConvertTexture(Rhino.DocObjects.Texture texture) {
            if (texture == null || string.IsNullOrWhiteSpace(texture.FileReference.FullPath) || !File.Exists(texture.FileReference.FullPath)) {
                return null;
            }

            var outputTexture = new Texture
            {
                FilePath = texture.FileReference.FullPath,
                UScale = new Vec3f(texture.UvwTransform.M00, texture.UvwTransform.M01, texture.UvwTransform.M02).Length,
                VScale = new Vec3f(texture.UvwTransform.M10, texture.UvwTransform.M11, texture.UvwTransform.M12).Length
            };

            return outputTexture;
        }

        private MaterialInterface SimulateMaterial(Rhino.DocObjects.Material material) {
            if (material == null) {
                return null;
            }

            var diffuseTexture = new Rhino.DocObjects.Texture();
            var bumpTexture = new Rhino.DocObjects.Texture();
            var transparentColorTexture = new Rhino.DocObjects.Texture();

            // A later texture of a given type replaces an earlier one, and bitmap textures fill
            // the diffuse slot.
            foreach (var texture in material.GetTextures()) {
                switch (texture.TextureType) {
                    case TextureType.Bitmap:
                        diffuseTexture = texture;
                        break;
                    case TextureType.Bump:
                        bumpTexture = texture;
                        break;

                    case TextureType.Transparency:
                        transparentColorTexture = texture;
                        break;
                }
            }

            // Roughness is 1 minus the reflection glossiness, so 0.8 gives 0.2, and metalness is 0
            // without physically based data. A slot with no texture of its type keeps a new empty
            // texture, which ConvertTexture then checks.
            return new MaterialInterface {
                Name = material.Name,
                EmissiveColor = material.EmissionColor,
                IOR = material.IndexOfRefraction,
                Reflectivity = material.Reflectivity,
                Roughness = 1.0 - material.ReflectionGlossiness,
                SpecularColor = material.SpecularColor,
                ReflectionColor = material.ReflectionColor,
                TransparentColor = material.TransparentColor,
                Transparency = material.Transparency,
                Metalness = material.PhysicallyBased == null ? 0.0 : material.PhysicallyBased.Metallic,
                BumpMap = ConvertTexture(bumpTexture),
                AlphaTransparencyMap = ConvertTexture(transparentColorTexture),
                DiffuseColor = new FilterShader {
                    Color = material.DiffuseColor,
                    Texture = ConvertTexture(diffuseTexture)
                }
            };
        }


        /// <summary>
        /// Converts a flattened material description into an Ocean material node, and parses Ocean
        /// nodes back into plain values. ParentExporter builds the image nodes, so texture files go
        /// through the exporter's path checks and embedding queue.
        /// </summary>
        private class MaterialTranslator {
            private Exporter ParentExporter;

            public MaterialTranslator(Exporter exporter) {
                ParentExporter = exporter;
            }

            /// <summary>
            ///     Translate the model into an ocean's node.
            /// </summary>
            /// <param name="material">Model representing the material.</param>
            /// <returns>A XML node.</returns>
            public XmlElement Translate(MaterialInterface material, Schema schema) {
                XmlDocument document = new XmlDocument();
                return Translate(material, document, schema);
            }

            /// <summary>
            ///     Translate the model into an ocean's node.
            /// </summary>
            /// <param name="material">Model representing the material.</param>
            /// <param name="document">Document on which node child will be inserted</param>
            /// <returns>A XML node.</returns>
            public XmlElement Translate(MaterialInterface material, XmlDocument document, Schema schema) {
                // Creation of the top node
                XmlElement content = schema.CreateNode(document, "material", "generic", material.Name);
                // Removes the first child CreateNode placed under the new material; the nodes
                // built below are appended after that.
                content.RemoveChild(content.FirstChild);

                // SDFs and descriptors declarations
                XmlElement bulkSdf = null;
                XmlElement emitterNode = null;
                XmlElement normalNode = null;
                XmlElement bsdfTop = null;

                // Creation of the emitter node
                if (material.EmissiveColor.Length > 0) {
                    // A non-zero emissive colour adds a lambertian emitter. It is appended here
                    // and again at the end, and AppendChild moves a node already in the tree, so
                    // the emitter ends up after the bulk and bump nodes.
                    var spectrum = schema.CreateNode(document, "spectrum", "rgb", "base");
                    spectrum.SetAttribute("rgb", material.EmissiveColor.ToString());
                    spectrum.SetAttribute("gamma", "2.2");

                    emitterNode = schema.CreateNode(document, new NodeCreationInfo
                    {
                        Class = "emitter",
                        Name = "emitter",
                        Type = "lambertian",
                        FixedChildren = {
                            {"base", spectrum}
                        }
                    });

                    content.AppendChild(emitterNode);
                }

                // Creation of the bump map
                if (material.BumpMap != null) {
                    // A refused bump image leaves normalNode null, so the material gets no bump
                    // node.
                    var bumpImage = ParentExporter.CreateImageNode("image", material.BumpMap.FilePath);
                    if (bumpImage != null) {
                        normalNode = schema.CreateNode(document, new NodeCreationInfo
                        {
                            Class = "normalshader",
                            Type = "bumpmap",
                            Name = "bump",
                            Parameters = {
                                {"multiplier", "1"},
                                {"uvscale", $"{material.BumpMap.UScale}"}
                            },
                            FixedChildren = {
                                {"image", bumpImage}
                            }
                        });
                    }
                }

                // Creation of the bsdf
                if (material.Reflectivity == 0) {
                    // Zero reflectivity gives an Oren-Nayar diffuse BSDF whose sigma is the
                    // roughness.
                    var diffuse = CreateDiffuseNode(material, document, schema);
                    var sigma = schema.CreateNode(document, "scalarshader", "uniform", "sigma");
                    sigma.SetAttribute("value", $"{material.Roughness}");

                    bsdfTop = schema.CreateNode(document, new NodeCreationInfo
                    {
                        Class = "bsdf",
                        Name = "bsdf",
                        Type = "oren_nayar",
                        FixedChildren = {
                            {"diffuse", diffuse}, {"sigma", sigma}
                        }
                    });
                }

                else if (material.Transparency == 0) {
                    // Normal case
                    if (material.Metalness == 0) {
                        // Non-zero reflectivity with no transparency and no metalness gives a
                        // glossy BSDF with ior, diffuse, Beckmann roughness and sigma.
                        var diffuse = CreateDiffuseNode(material, document, schema);
                        var roughness = CreateRoughnessNode(material, document, schema);
                        var sigma = schema.CreateNode(document, "scalarshader", "uniform", "sigma");
                        sigma.SetAttribute("value", $"{material.Roughness}");

                        bsdfTop = schema.CreateNode(document, new NodeCreationInfo
                        {
                            Class = "bsdf",
                            Name = "bsdf",
                            Type = "glossy",
                            Parameters = {
                                {"ior", $"{material.IOR}"}
                            },
                            FixedChildren = {
                                {"diffuse", diffuse},
                                {"roughness", roughness},
                                {"sigma", sigma}
                            }
                        });
                    }

                    // Metalness case
                    else {
                        // A metallic material gets a reflective BSDF with a complex Fresnel law.
                        // Its dielectric function is switched to nk and gets the reflection colour
                        // as its entry at index 1.
                        var roughness = CreateRoughnessNode(material, document, schema);
                        var intlaw = schema.CreateNode(document, "intlaw", "cfresnel", "intlaw");
                        var dFunction = intlaw.SelectSingleNode("dielectricfunc") as XmlElement;
                        dFunction.SetAttribute("type", "nk");
                        var reflectionColorAttr = schema.CreateNode(document, "spectrum", "rgb", "k");
                        reflectionColorAttr.SetAttribute("rgb", material.ReflectionColor.ToString());
                        reflectionColorAttr.SetAttribute("gamma", "2.2");
                        Utility.ReplaceAt(intlaw.SelectSingleNode("dielectricfunc"), reflectionColorAttr, 1);

                        bsdfTop = schema.CreateNode(document, new NodeCreationInfo
                        {
                            Class = "bsdf",
                            Name = "bsdf",
                            Type = "reflective",
                            FixedChildren = {
                                {"intlaw", intlaw}, {"roughness", roughness}
                            }
                        });
                    }
                }

                else {
                    // Non-zero reflectivity and transparency give a refractive BSDF with a plain
                    // Fresnel law, plus the bulk medium built below.
                    var roughness = CreateRoughnessNode(material, document, schema);
                    var intlaw = schema.CreateNode(document, "intlaw", "fresnel", "intlaw");

                    bsdfTop = schema.CreateNode(document, new NodeCreationInfo
                    {
                        Class = "bsdf",
                        Name = "bsdf",
                        Type = "refractive",
                        FixedChildren = {
                            {"intlaw", intlaw}, {"roughness", roughness}
                        }
                    });

                    var cauchyFunction = schema.CreateNode(document, "spectrum", "cauchy", "n");
                    cauchyFunction.SetAttribute("b", $"{material.IOR}");
                    // The medium's Cauchy function takes the IOR as b, with c fixed.
                    cauchyFunction.SetAttribute("c", "0.00459");

                    var absorptionColor = schema.CreateNode(document, "spectrum", "rgb", "a");
                    // Absorption is the complement of the transparent colour: (0.2, 0.5, 1) gives
                    // (0.8, 0.5, 0).
                    absorptionColor.SetAttribute("rgb", (new Vec3f(1.0f) - material.TransparentColor).ToString());
                    absorptionColor.SetAttribute("gamma", "2.2");

                    bulkSdf = schema.CreateNode(document, new NodeCreationInfo
                    {
                        Class = "medium",
                        Type = "simple",
                        Name = "bulk"
                    });

                    // The Cauchy function goes in slot 0 of the medium's dielectric function and
                    // the absorption in slot 1.
                    Utility.ReplaceAt(bulkSdf.SelectSingleNode("dielectricfunc"), cauchyFunction, 0);
                    Utility.ReplaceAt(bulkSdf.SelectSingleNode("dielectricfunc"), absorptionColor, 1);
                }

                var result = bsdfTop;
                // An alpha map wraps the BSDF in a blend, with a null BSDF first and the original,
                // renamed bsdf2, second. The alpha texture weights the two. A refused image leaves
                // the plain BSDF.
                if (material.AlphaTransparencyMap != null) {
                    var alphaMapImage = ParentExporter.CreateImageNode("image", material.AlphaTransparencyMap.FilePath);

                    if (alphaMapImage != null) {
                        var alphaTex = schema.CreateNode(document, new NodeCreationInfo
                        {
                            Class = "scalarshader",
                            Name = "blend",
                            Type = "texture",
                            Parameters = {
                                {
                                    "uvscale", material.AlphaTransparencyMap.UScale.ToString()
                                }
                            },
                            FixedChildren = {
                                {"image", alphaMapImage}
                            }
                        });

                        bsdfTop.SetAttribute("name", "bsdf2");
                        var nullBsdf = schema.CreateNode(document, "bsdf", "null", "bsdf1");

                        result = schema.CreateNode(document, new NodeCreationInfo
                        {
                            Class = "bsdf",
                            Name = "bsdf",
                            Type = "blend",
                            FixedChildren = {
                                {"blend", alphaTex}
                            },
                            ListChildren = {
                                nullBsdf, bsdfTop
                            }
                        });
                    }
                }

                // Linking all together
                if (bulkSdf != null) {
                    // The final children come in this order: bulk medium, bump, emitter, then the
                    // BSDF.
                    content.AppendChild(bulkSdf);
                }

                if (normalNode != null) {
                    content.AppendChild(normalNode);
                }

                if (emitterNode != null) {
                    content.AppendChild(emitterNode);
                }

                content.AppendChild(result);

                return content;
            }

            /// <summary>
            /// Returns a texture shader when the diffuse texture passes the image checks, otherwise
            /// a uniform shader from the diffuse colour with gamma 2.2.
            /// </summary>
            private XmlElement CreateDiffuseNode(MaterialInterface material, XmlDocument document, Schema schema) {
                if (material.DiffuseColor.Texture != null) {
                    var diffuseImage = ParentExporter.CreateImageNode("image", material.DiffuseColor.Texture.FilePath);

                    if (diffuseImage != null) {
                        return schema.CreateNode(document, new NodeCreationInfo
                        {
                            Class = "filtershader",
                            Name = "diffuse",
                            Type = "texture",
                            Parameters = {
                                {
                                    "uvscale", material.DiffuseColor.Texture.UScale.ToString()
                                }
                            },
                            FixedChildren = {
                                {"image", diffuseImage}
                            }
                        });
                    }
                }

                var colorspec = schema.CreateNode(document, "spectrum", "rgb", "spectrum");
                colorspec.SetAttribute("rgb", material.DiffuseColor.Color.ToString());
                colorspec.SetAttribute("gamma", "2.2");

                return schema.CreateNode(document, new NodeCreationInfo
                {
                    Class = "filtershader",
                    Name = "diffuse",
                    Type = "uniform",
                    FixedChildren = {
                        {"spectrum", colorspec}
                    }
                });
            }

            /// <summary>
            /// Wraps a uniform shader holding the material roughness in a Beckmann roughness node.
            /// </summary>
            static private XmlElement CreateRoughnessNode(MaterialInterface material, XmlDocument document, Schema schema) {
                var roughnessScalarShader = schema.CreateNode(document, "scalarshader", "uniform", "roughness");
                roughnessScalarShader.SetAttribute("value", $"{material.Roughness}");

                var roughness = schema.CreateNode(document, new NodeCreationInfo
                {
                    Class = "roughness",
                    Name = "roughness",
                    Type = "beckmann",
                    FixedChildren = {
                        {"roughness", roughnessScalarShader}
                    }
                });

                return roughness;
            }


            /// <summary>
            /// Reads a shader node back into a double, a Texture, or whatever
            /// Utility.SimulateSpectrumXML returns for a spectrum; any other node or type gives
            /// null. A uniform filter shader recurses into its first child.
            /// </summary>
            static public object ParseNode(XmlElement node) {
                if (node == null) {
                    return null;
                }

                var type = node.GetAttribute("type");

                if (node.Name == "scalarshader") {
                    // Constant value
                    if (type == "uniform") {
                        double value = 0.0;
                        // TryParse writes 0 into its out argument when parsing fails, so a missing
                        // or malformed value reads as 0.
                        double.TryParse(node.GetAttribute("value"), out value);

                        return value;
                    }

                    // Texture search
                    if (type == "texture") {
                        // The texture path is read from the first child element, the image node.
                        var path = (node.FirstChild as XmlElement).GetAttribute("path");
                        double uscale = 1.0;
                        double.TryParse(node.GetAttribute("uvscale"), out uscale);

                        return new Texture {
                            FilePath = path,
                            UScale = uscale
                        };
                    }
                }

                else if (node.Name == "filtershader") {
                    if (type == "constant") {
                        double value = 0.0;
                        double.TryParse(node.GetAttribute("value"), out value);

                        return value;
                    }

                    if (type == "image" || type == "texture") {
                        var path = (node.FirstChild as XmlElement).GetAttribute("path");
                        double uscale = 1.0;
                        double.TryParse(node.GetAttribute("uvscale"), out uscale);

                        return new Texture {
                            FilePath = path,
                            UScale = uscale
                        };
                    }

                    if (type == "uniform") {
                        return ParseNode(node.FirstChild as XmlElement);
                    }
                }

                else if (node.Name == "spectrum") {
                    return Utility.SimulateSpectrumXML(node);
                }

                return null;
            }

            /// <summary>
            /// Extracts one roughness value from a roughness node. Beckmann and Ashikhmin-Shirley
            /// take the shader value directly, Phong converts its exponent e as sqrt(2 / e), and
            /// mix averages its children; any other type gives 0.
            /// </summary>
            static public double ParseRoughness(XmlElement node) {
                if (node == null) {
                    return 0.0;
                }

                var type = node.GetAttribute("type");

                switch (type) {
                    case "beckmann":
                    case "ashikhminshirley":
                        var value = ParseNode(node.FirstChild as XmlElement);
                        if (value is double) {
                            return (double) value;
                        }

                        break;

                    case "phong":
                        var phongValue = ParseNode(node.FirstChild as XmlElement);
                        if (phongValue is double) {
                            // Example: exponent 50 gives sqrt(0.04) = 0.2.
                            return Math.Sqrt(2.0 / (double) phongValue);
                        }

                        break;

                    case "mix":
                        double roughnessSum = 0.0;
                        int count = 0;

                        // Every child node counts toward the average, and a non-element child adds
                        // 0 through the null case. With no children the division is 0/0, which
                        // gives NaN for doubles.
                        foreach (XmlNode subNode in node.ChildNodes) {
                            roughnessSum += ParseRoughness(subNode as XmlElement);
                            count++;
                        }

                        return roughnessSum / count;
                }

                return 0.0;
            }


            public enum BsdfParsingGenre { Diffuse, Specular, Reflectivity, Roughness }

            /// <summary>
            /// Reduces a BSDF node to one value of the requested genre: a Vec3f colour, a double or
            /// a Texture. Additive nodes sum their children, blend and switch combine children by a
            /// scalar, black gives zero, and leaf BSDFs are read according to parsingGenre.
            /// </summary>
            static public object ParseBsdf(XmlElement node, BsdfParsingGenre parsingGenre) {
                if (node == null) {
                    return null;
                }

                var type = node.GetAttribute("type");

                // A double is spread into a grey Vec3f before it is summed, and the first Texture
                // met ends the loop and is returned unchanged.
                if (type == "additive") {
                    var value = new Vec3f();
                    foreach (object maybeBsdfNode in node.SelectNodes("bsdf")) {
                        var subValue = ParseBsdf((XmlElement) maybeBsdfNode, parsingGenre);

                        if (subValue is Vec3f) {
                            value += subValue as Vec3f;
                        }

                        else if (subValue is double) {
                            value += new Vec3f((double) subValue);
                        }

                        else if (subValue is Texture) {
                            // Additive things with texture will make a high mess !
                            return subValue as Texture;
                        }
                    }

                    return value;
                }

                if (type == "blend" || type == "switch") {
                    // The scalar is the first scalarshader child that carries a value attribute.
                    // Without one, the first child's value is returned.
                    var scalarParameter = node.SelectSingleNode("scalarshader[@value]") as XmlElement;
                    var subValues = new List<Vec3f>();

                    foreach (object maybeBsdfNode in node.SelectNodes("bsdf")) {
                        var subValue = ParseBsdf((XmlElement) maybeBsdfNode, parsingGenre);

                        if (subValue is Vec3f) {
                            subValues.Add(subValue as Vec3f);
                        }

                        else if (subValue is double) {
                            subValues.Add(new Vec3f((double) subValue));
                        }

                        else if (subValue is Texture) {
                            return subValue as Texture;
                        }
                    }

                    if (subValues.Count == 0) {
                        // Black default
                        return new Vec3f();
                    }

                    if (scalarParameter == null) {
                        return subValues[0];
                    }

                    var value = new Vec3f();
                    float linear = 0.0f;

                    float.TryParse(scalarParameter.GetAttribute("value"), out linear);

                    if (subValues.Count == 1) {
                        value = subValues[0];
                    }

                    else if (subValues.Count > 1) {
                        // Example: linear 0.75 with three children gives ind = floor(0.75 × 2) =
                        // 1, lam = 1.5 − 1 = 0.5 and nextInd = 2. Blend then returns the mean of
                        // children 1 and 2; switch returns child 1.
                        int ind = (int) Math.Floor(linear * (subValues.Count - 1));

                        if (type == "blend") {
                            float lam = linear * (subValues.Count - 1) - ind;
                            int nextInd = Math.Min(ind + 1, subValues.Count - 1);
                            // Weighted mix between the two neighbours at the chosen position, the
                            // next one weighing lam; a weight of exactly 1 gives the last value.
                            value = subValues[ind] * (1.0f - lam) + subValues[nextInd] * lam;
                        }

                        else {
                            value = subValues[ind];
                        }
                    }

                    return value;
                }

                if (type == "black") {
                    return new Vec3f();
                }

                switch (parsingGenre) {
                    case BsdfParsingGenre.Diffuse:
                        // Diffuse reads the first child named diffuse or dye.
                        return ParseNode(Utility.FindAll(node,
                                                         "*[@name='diffuse']",
                                                         "*[@name='dye']")
                                                .FirstOrDefault() as XmlElement);

                    case BsdfParsingGenre.Specular:
                        return ParseNode(Utility.FindAll(node,
                                                         "*[@name='specular']")
                                                .FirstOrDefault() as XmlElement);

                    case BsdfParsingGenre.Reflectivity:
                        // With an r0 attribute, reflectivity is 1 − exp(−7 r0). Example: r0 0.04
                        // gives 1 − exp(−0.28) ≈ 0.244.
                        var nodeWithR0 = Utility.FindAll(node, "*[@r0]").FirstOrDefault() as XmlElement;

                        if (nodeWithR0 != null) {
                            double r0 = 0.04;
                            double.TryParse(nodeWithR0.GetAttribute("r0"), out r0);
                            return 1.0 - Math.Exp(-7.0 * r0);
                        }

                        if (type == "phong" || type == "glossy" || type == "carpaint") {
                            double ior = 1.0;
                            double.TryParse(node.GetAttribute("ior"), out ior);
                            // Otherwise phong, glossy and carpaint use ((1 − n) / (1 + n))² on the
                            // ior, so ior 1.5 gives 0.04.
                            return Math.Pow((1.0 - ior) / (1.0 + ior), 2);
                        }

                        return 0.0;

                    case BsdfParsingGenre.Roughness:
                        // Roughness prefers a roughness child, then an exponent e converted as
                        // sqrt(2 / e), then a surfaceroughness value. With none of these it
                        // returns 1.
                        var roughnessNode = node.SelectSingleNode("roughness") as XmlElement;
                        if (roughnessNode != null) {
                            return ParseRoughness(roughnessNode);
                        }

                        var exponentNode = node.SelectSingleNode("*[@name='exponent']") as XmlElement;
                        var surfaceRoughnessNode = node.SelectSingleNode("*[@name='surfaceroughness']") as XmlElement;
                        if (exponentNode != null) {
                            var value = ParseNode(exponentNode);
                            if (value is double) {
                                return Math.Sqrt(2.0 / (double) value);
                            }
                        }

                        else if (surfaceRoughnessNode != null) {
                            var value = ParseNode(surfaceRoughnessNode);
                            if (value is double) {
                                return (double) value;
                            }
                        }

                        return 1.0;
                }

                return null;
            }
        }

        /// <summary>
        ///     Convert the given material in ocean's node equivalence.
        /// </summary>
        /// <param name="material">A material.</param>
        /// <returns>Returns a XML material, {@code null} when an error occured.</returns>
        private XmlElement ConvertMaterial(Rhino.DocObjects.Material material) {
            // SimulateMaterial flattens the Rhino material, and a new translator builds its node
            // in a fresh document.
            return new MaterialTranslator(this).Translate(SimulateMaterial(material), Schema);
        }
        
        /// <summary>
        ///     Export a renf material.
        /// </summary>
        /// <param name="writer">Writer to use.</param>
        /// <param name="material">A render material.</param>
        /// <returns>TRUE if material comes from Ocean's storage, FALSE when material was translated from rhino's mat.</returns>
        public bool ExportRenderMaterial(AbstractWriter writer, RenderMaterial material) {
            if (material == null || string.IsNullOrWhiteSpace(material.Name)) {
                return false;
            }

            Guid materialGuid = new Guid();
            // A render material carrying an Ocean storage id is written straight from storage. The
            // id stays Guid.Empty when the field is absent.
            material.Fields.TryGetValue(Keys.MaterialItemField, out materialGuid);

            // Special case for ocean's render material
            if (materialGuid != Guid.Empty) {
                var entry = Storage.Get(materialGuid);

                // Corrupted element type ? Not exported
                if (entry == null || entry.Document.DocumentElement.Name != "material") {
                    return false;
                }

                writer.WriteXML(entry.Document.DocumentElement);
                return true; // it's an ocean material.
            }

            // Any other render material is converted to a basic Rhino material, with texture
            // generation allowed, and passed to ExportMaterial. This path returns false even when
            // something was written.
            var mat = material.ToMaterial(RenderTexture.TextureGeneration.Allow);
            ExportMaterial(writer, mat);

            return false;
        }

        /// <summary>
        ///     Export a material.
        /// </summary>
        /// <param name="writer">Writer to use.</param>
        /// <param name="material">A non-null and named material.</param>
        public bool ExportMaterial(AbstractWriter writer, Rhino.DocObjects.Material material) {
            if (material == null || string.IsNullOrWhiteSpace(material.Name)) {
                return false;
            }

            XmlElement matElement = ConvertMaterial(material);
            writer.WriteXML(matElement);
            return true;
        }

        private void ExportMaterials() {
            var matWriter = GetWriter(ExportType.Material);
            if (matWriter == null) {
                return;
            }

            // These locals shadow the fields of the same name. The fields, reached through this.,
            // hold the names TargetMaterial recorded.
            var targetedMaterials = Document.Materials.Where(mat => mat != null && !string.IsNullOrEmpty(mat.Name));
            ImmutableHashSet<string> rhinoMatNames = targetedMaterials.Select(mat => mat.Name).ToImmutableHashSet();
            // A render material whose name matches a Rhino material is dropped, so each name goes
            // through at most one path, and Rhino materials win.
            var targetedRenderMaterials = Document.RenderMaterials.Where(mat => mat != null && !string.IsNullOrEmpty(mat.Name) && !rhinoMatNames.Contains(mat.Name));

            // Merge materials with the same name
            targetedMaterials = targetedMaterials.GroupBy(item => item.Name).Select(g => g.First());
            targetedRenderMaterials = targetedRenderMaterials.GroupBy(item => item.Name).Select(g => g.First());

            // Unless AllMaterials is set, only names recorded during geometry and layer export
            // survive, each checked against the set for its own kind.
            if (!Configuration.Filter.AllMaterials) {
                targetedMaterials = targetedMaterials.Where(mat => this.targetedMaterials.Contains(mat.Name));
                targetedRenderMaterials = targetedRenderMaterials.Where(mat => this.targetedRenderMaterials.Contains(mat.Name));
            }

            foreach (var material in targetedMaterials) {
                ExportMaterial(matWriter, material);
            }

            foreach (var material in targetedRenderMaterials) {
                ExportRenderMaterial(matWriter, material);
            }

            // The sets are emptied so a later run starts with no recorded names.
            this.targetedMaterials.Clear();
            this.targetedRenderMaterials.Clear();
        }


        /// <summary>
        ///     Export the sun
        /// </summary>
        /// <param name="writer">Writer to use</param>
        /// <param name="sun">Rhino sun</param>
        private void ExportSun(AbstractWriter writer, Rhino.Render.Sun sun) {
            // Writes a Hosek sky named SkylightName, with the sun position as the negated sun
            // vector, fixed turbidity, a +Z zenith and a uniform albedo of 1. The name is recorded
            // so setup selection can find it.
            string name = SkylightName;
            ExportedEnvironments.Add(name);

            writer.PushElement("environment");
            writer.AddAttribute("name", name);
            writer.AddAttribute("type", "hosek");
            writer.AddParameter("prm", "sunpos", (-sun.Vector.ToVec3f()).ToString());
            writer.AddParameter("prm", "turbidity", "2");
            writer.AddParameter("prm", "zenith", new Vec3f(0.0f, 0.0f, 1.0f).ToString());

            writer.PushElement("spectrum");
            writer.AddAttribute("type", "uniform");
            writer.AddAttribute("name", "albedo");
            writer.AddAttribute("value", 1.0f);
            writer.PopElement();

            writer.PopElement();
        }

        private void ExportRenderEnvironment(AbstractWriter writer, RenderEnvironment environment) {
            // Names are prefixed. An unnamed environment, or one already written under its
            // prefixed or bare name as Ocean storage environments are, is skipped without output.
            string name = string.IsNullOrWhiteSpace(environment?.Name) ? null : EnvironmentPrefix + environment.Name;
            string realName = environment.Name;
            if (string.IsNullOrWhiteSpace(name) || ExportedEnvironments.Contains(name) || ExportedEnvironments.Contains(realName)) {
                return;
            }

            ExportedEnvironments.Add(name);
            writer.PushElement("environment");
            writer.AddAttribute("name", name);

            var texture = environment.FindChild(environment.TextureChildSlotName) as RenderTexture;
            string filepath = texture?.Filename;
            // The texture path goes through the image checks; a refused or missing image falls
            // through to the plain-background branch.
            filepath = ConsistentImageFilepath(filepath);

            if (!string.IsNullOrWhiteSpace(filepath)) {
                // The azimuth parameter is converted to a double and used as the rotation angle
                // about world Z through the origin.
                Transform rot = Transform.Rotation(Convert.ToDouble(texture.GetParameter("azimuth")), Vector3d.ZAxis, Point3d.Origin);
                // altitude doesn't work well with the new projection, so rotate only when perspective projection is current, ignoring texture's altitude parameter otherwise.
                Transform altrot = Transform.Identity;

                if (Configuration.Filter.CurrentViewport) {
                    RhinoViewport viewport = Document.Views.ActiveView.ActiveViewport;
                    if (viewport.IsPerspectiveProjection) {
                        altrot = Rhino.Geometry.Transform.Rotation(Convert.ToDouble(texture.GetParameter("altitude")), Vector3d.CrossProduct(viewport.CameraDirection, viewport.CameraUp), viewport.CameraLocation);
                    }
                }

                // The altitude rotation, about the camera's right axis through its location, is
                // applied after the azimuth. Front and up are the rotated X and Z axes, so with
                // neither rotation front is (1,0,0) and up is (0,0,1).
                Transform rotation = altrot * rot;
                var horizontal = rotation * Vector3d.XAxis;
                var up = rotation * Vector3d.ZAxis;

                writer.AddAttribute("type", "envmap");
                writer.AddAttribute("up", up.ToVec3f().ToString());
                writer.AddAttribute("front", horizontal.ToVec3f().ToString());
                writer.AddAttribute("normalize", "disabled");
                // The image child uses the embed or link option that Filter.EmbedImages selects.
                PushImage(writer, "image", filepath);

                // Set color spectrum to standard
                writer.PushElement("spectrum");
                writer.AddAttribute("type", "preset");
                writer.AddAttribute("name", "base");
                writer.AddAttribute("value", "D65");
                writer.AddAttribute("gain", 1.0f);
                writer.PopElement();
            }

            // Plain background
            else {
                // Without an image, the simulated background colour becomes a uniform rgb
                // spectrum. If simulation fails, the element has a name but no type.
                var simu = environment.SimulateEnvironment(true);
                if (simu != null) {
                    writer.AddAttribute("type", "uniform");
                    writer.PushElement("spectrum");
                    writer.AddAttribute("type", "rgb");
                    writer.AddAttribute("name", "spectrum");
                    writer.AddAttribute("rgb", ((Vec3f)simu.BackgroundColor).ToString());
                    writer.AddAttribute("gamma", 2.2f);
                    writer.PopElement();
                }

                else {
                    RhinoApp.WriteLine("Warning : background color not exported, can not simulate render environment.");
                }
            }

            writer.PopElement();
        }

        /// <summary>
        /// Writes a black environment and records its name.
        /// </summary>
        private void ExportDefaultEnvironment(AbstractWriter writer) {
            string name = DefaultEnvironmentName;
            ExportedEnvironments.Add(name);

            writer.PushElement("environment");
            writer.AddAttribute("name", name);
            writer.AddAttribute("type", "black");
            writer.PopElement();
        }

        /// <summary>
        /// Writes one environment per exportable directional light. Only the lights built here from
        /// Rhino data, not those taken from Ocean storage, are added to aggregatedEnvNames.
        /// </summary>
        private void ExportDirectionalLights(AbstractWriter writer, List<string> aggregatedEnvNames) {
            int i = 0;

            foreach (var light in Document.Lights) {
                if (ShouldExport(light) && light.LightGeometry.IsDirectionalLight) {
                    // Unnamed lights use up i in order, giving env-0, env-1 and so on.
                    string envName = EnvironmentPrefix + ((string.IsNullOrWhiteSpace(light.Name)) ? $"env-{i++}" : light.Name);
                    XmlElement directionalLightEnvNode = null;

                    // Check for original ocean environment
                    if (light.UserDictionary.ContainsKey(Keys.LightItemField)) {
                        Guid guid = Guid.Empty;
                        light.UserDictionary.TryGetGuid(Keys.LightItemField, out guid);
                        // A stored Ocean environment keeps its content, but it is renamed and
                        // pointed along the negated light direction.
                        directionalLightEnvNode = Storage.Get(guid).Document.DocumentElement;
                        directionalLightEnvNode.SetAttribute("name", envName);
                        directionalLightEnvNode.SetAttribute("direction", new Vec3f(-light.LightGeometry.Direction.X, -light.LightGeometry.Direction.Y, -light.LightGeometry.Direction.Z).ToString());
                    }

                    // Case fallback directional lights
                    else {
                        aggregatedEnvNames.Add(envName);

                        XmlDocument document = new XmlDocument();
                        // The fallback disc colour is 0.01 × intensity × diffuse colour, so
                        // intensity 100 with white gives (1,1,1).
                        NodeCreationInfo spectrum = new NodeCreationInfo
                        {
                            Name = "spectrum",
                            Class = "spectrum",
                            Type = "rgb",
                            Parameters = {
                                {
                                    "rgb",
                                    (0.01f * (float) light.LightGeometry.Intensity * ((Vec3f) light.LightGeometry.Diffuse)).ToString()
                                },
                                {"gamma", "2.2"}
                            }
                        };
                        directionalLightEnvNode = Schema.CreateNode(document, new NodeCreationInfo {
                            Class = "environment",
                            Name = envName,
                            Type = "disc",
                            Parameters = {
                                {
                                    "direction", new Vec3f(-light.LightGeometry.Direction.X, -light.LightGeometry.Direction.Y, -light.LightGeometry.Direction.Z).ToString()
                                }
                            },
                            FixedChildren = {
                                {"spectrum", spectrum}
                            }
                        });
                    }

                    // The recorded name is read back from the node's name attribute.
                    ExportedEnvironments.Add(directionalLightEnvNode.GetAttribute("name"));

                    writer.WriteXML(directionalLightEnvNode);
                }
            }
        }

        /// <summary>
        /// Writes an additive environment whose children, named environment0, environment1 and so
        /// on, link each fallback directional light by name.
        /// </summary>
        private void ExportAggregatedEnvironment(AbstractWriter writer, List<String> aggregatedEnvNames) {
            XmlDocument document = new XmlDocument();
            ExportedEnvironments.Add(AggregatedEnvironmentName);

            NodeCreationInfo aggregatedEnvInfo = new NodeCreationInfo {
                Name = AggregatedEnvironmentName,
                Class = "environment",
                Type = "additive"
            };
            int i = 0;

            foreach (string name in aggregatedEnvNames) {
                aggregatedEnvInfo.ListChildren.Add(new NodeCreationInfo {
                    Name = $"environment{i++}",
                    Class = "environment",
                    Type = "linked",
                    Parameters = {
                        {"target", name}
                    }
                });
            }

            XmlElement aggregatedEnvNode = Schema.CreateNode(document, aggregatedEnvInfo);

            writer.WriteXML(aggregatedEnvNode);
        }

        private void ExportEnvironments() {
            var envWriter = GetWriter(ExportType.Environment);
            if (envWriter == null) {
                return;
            }

            // A new set each run, so names from an earlier ExportAll do not stop anything from
            // being written.
            ExportedEnvironments = new HashSet<string>();

            // Current environment
            if (Configuration.Filter.CurrentEnvironment) {
                var renderSettings = Document.RenderSettings;
                var bgEnv = renderSettings.RenderEnvironment(RenderSettings.EnvironmentUsage.Background, RenderSettings.EnvironmentPurpose.StandardPurpose);
                var refEnv = renderSettings.RenderEnvironment(RenderSettings.EnvironmentUsage.Reflection, RenderSettings.EnvironmentPurpose.StandardPurpose);
                var illumEnv = renderSettings.RenderEnvironment(RenderSettings.EnvironmentUsage.Skylighting, RenderSettings.EnvironmentPurpose.StandardPurpose);

                // Current mode exports a single environment: the background setting, else the
                // reflection setting, else the skylighting setting, whichever is set first.
                var target = bgEnv ?? refEnv ?? illumEnv;

                if (target == null) {
                    ExportDefaultEnvironment(envWriter);
                    SetupEnvironment = DefaultEnvironmentName;
                    return;
                }

                ExportRenderEnvironment(envWriter, target);
                // In current mode ExportedEnvironments holds the one exported name; an unnamed
                // environment is skipped, and the default one stands in for it.
                if (ExportedEnvironments.Count == 0) {
                    ExportDefaultEnvironment(envWriter);
                }

                SetupEnvironment = ExportedEnvironments.First();
            }

            // All environments
            else {
                List<string> directEnv = new List<string>();

                // Export oceanEnv via Ocean's data in document
                foreach (var envElem in Storage.FindAllElements("environment", elem => !ExportedEnvironments.Contains(elem.GetAttribute("name")))) {
                    envWriter.WriteXML(envElem);
                    ExportedEnvironments.Add(envElem.GetAttribute("name"));
                }

                if (Document.Lights.Sun.Enabled) {
                    ExportSun(envWriter, Document.Lights.Sun);
                }

                ExportDirectionalLights(envWriter, directEnv);

                // The aggregate is written only for two or more fallback directional lights; a
                // single one is not wrapped.
                if (directEnv.Count > 1) {
                    ExportAggregatedEnvironment(envWriter, directEnv);
                }

                foreach (var env in Document.RenderEnvironments) {
                    ExportRenderEnvironment(envWriter, env);
                }


                // Set the best for setup export
                if (ExportedEnvironments.Count == 0) {
                    ExportDefaultEnvironment(envWriter);
                    SetupEnvironment = DefaultEnvironmentName;
                    return;
                }

                // The setup environment is picked in this order. The skylight comes first when
                // preferred. Next is the render-settings environment, matched by bare or prefixed
                // name, or the first exported name when it was not written. Without render
                // settings: the aggregate, then the skylight.
                bool thereAreUserDirectionEnv = directEnv.Count > 1;
                bool thereIsSkylight = Document.Lights.Sun.Enabled;

                // Merging skylight usage
                if (Configuration.PreferSkylight && thereIsSkylight) {
                    SetupEnvironment = SkylightName;
                    return;
                }

                var renderSettings = Document.RenderSettings;
                var backgroundEnvSetup = renderSettings.RenderEnvironment(RenderSettings.EnvironmentUsage.Background, RenderSettings.EnvironmentPurpose.StandardPurpose);
                var reflEnvSetup = renderSettings.RenderEnvironment(RenderSettings.EnvironmentUsage.Reflection, RenderSettings.EnvironmentPurpose.StandardPurpose);
                var illumEnvSetup = renderSettings.RenderEnvironment(RenderSettings.EnvironmentUsage.Skylighting, RenderSettings.EnvironmentPurpose.StandardPurpose);



                var selectedSetup = backgroundEnvSetup ?? reflEnvSetup ?? illumEnvSetup;

                // The targeted setup is ok
                if (selectedSetup != null && !string.IsNullOrWhiteSpace(selectedSetup.Name)) {
                    var name = selectedSetup.Name;

                    if (ExportedEnvironments.Contains(name)) {
                        SetupEnvironment = name;
                        return;
                    }
                    if (ExportedEnvironments.Contains(EnvironmentPrefix + name)) {
                        SetupEnvironment = EnvironmentPrefix + name;
                        return;
                    }

                    // First takes whichever name the hash set enumerates first; HashSet does not
                    // promise insertion order.
                    SetupEnvironment = ExportedEnvironments.First();
                    return;
                }


                // RenderSettings missed but environment exported
                if (Configuration.PreferSkylight && thereIsSkylight) {
                    SetupEnvironment = SkylightName;
                    return;
                }

                if (thereAreUserDirectionEnv) {
                    SetupEnvironment = AggregatedEnvironmentName;
                    return;
                }

                if (!Configuration.PreferSkylight && thereIsSkylight) {
                    SetupEnvironment = SkylightName;
                    return;
                }

                // Ok now, we just need to guess.
                SetupEnvironment = ExportedEnvironments.First();
            }
        }

        /// <summary>
        /// Writes a setup with fixed render parameters, the instrument and environment linked by
        /// name, and the current layer state under the name layers.
        /// </summary>
        public void ExportSetup(AbstractWriter writer, string name, string instrument, string environment) {
            writer.PushElement("setup");
            writer.AddAttribute("name", name);
            writer.AddParameter("prm", new IOAttribute("metropolis", "false"));
            writer.AddParameter("prm", new IOAttribute("meshcollider", "double"));
            writer.AddParameter("prm", new IOAttribute("lightpathdepth", 8));
            writer.AddParameter("prm", new IOAttribute("halttime", 0));
            writer.AddParameter("prm", new IOAttribute("haltspp", 0));
            writer.AddParameter("prm", new IOAttribute("xresolution", 0));
            writer.AddParameter("prm", new IOAttribute("yresolution", 0));

            writer.AddParameter("instrument",
                                new IOAttribute("type", "linked"),
                                new IOAttribute("name", "instrument"),
                                new IOAttribute("target", instrument));

            writer.AddParameter("environment",
                                new IOAttribute("type", "linked"),
                                new IOAttribute("name", "environment"),
                                new IOAttribute("target", environment));

            // The layer state is read from the live layer table, which ExportLayerSets has already
            // returned to its saved settings.
            ExportCurrentLayerState(writer);
            writer.PopElement();
        }

        /// <summary>
        /// Global render settings naming the active instrument, written by ExportSetups for schemas
        /// older than version 5.
        /// </summary>
        public void ExportGlobalSettings(AbstractWriter writer, string instrument) {
            writer.PushElement("globalsettings");
            writer.AddParameter("prm", "lightpathdepth", 8);
            writer.AddParameter("prm", "metropolis", "false");
            writer.AddParameter("prm", "activeinstrument", instrument);
            writer.PopElement();
        }

        private void ExportSetups() {
            // The instrument name follows ExportInstruments' naming: bare only in current-viewport
            // mode with suffixes off. Otherwise it is ViewportPrefix plus the active viewport's
            // name, such as rhino-objects/views/Perspective.
            var setupWriter = GetWriter(ExportType.Setup);
            if (setupWriter == null) {
                return;
            }

            // View attribution is hard-set on active view, named as ExportInstruments names it.
            SetupInstrument = (Configuration.Filter.CurrentViewport && !Configuration.Filter.SuffixViewport ? "" : ViewportPrefix) + Document.Views.ActiveView.ActiveViewport.Name;

            // Version > 5
            if (Schema.Version.Major >= 5) {
                // Version 5 and later get one setup named default, marked on the writer as the
                // default setup.
                ExportSetup(setupWriter, "default", SetupInstrument, SetupEnvironment);
                setupWriter.AddParameter("prm", new IOAttribute("defaultsetup", "default"));
            }

            // Version < 5
            else {
                // Older schemas get the layer tree and the global settings instead of a setup.
                ExportLayers(setupWriter);
                ExportGlobalSettings(setupWriter, SetupInstrument);
            }
        }
    }
}
