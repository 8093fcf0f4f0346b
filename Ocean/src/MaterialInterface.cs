/*
 * Plain data holders describing a material. A Texture gives a file path with U and V scales.
 * FilterShader and ScalarShader pair a colour or a number with an optional texture, and
 * MaterialInterface gathers them with colours and scalar factors. No type here has behaviour
 * beyond property defaults.
 */
namespace Ocean
{
    public class Texture
    {
        public string FilePath { get; set; } = "";
        public double UScale { get; set; } = 1;
        public double VScale { get; set; } = 1;
    }
    public class FilterShader
    {
        public Core.Vec3f Color { get; set; } = new Core.Vec3f();
        public Texture Texture { get; set; }
    }
    public class ScalarShader
    {
        public double Value { get; set; }
        public Texture Texture { get; set; }
    }
    public class MaterialInterface
    {
        public string Name { get; set; } = "undefined";
        public FilterShader DiffuseColor { get; set; } = new FilterShader();
        public Core.Vec3f SpecularColor { get; set; } = new Core.Vec3f(1);
        public Core.Vec3f EmissiveColor { get; set; } = new Core.Vec3f();
        public Core.Vec3f ReflectionColor { get; set; } = new Core.Vec3f(1);
        public Core.Vec3f TransparentColor { get; set; } = new Core.Vec3f(1);
        /// <summary>
        /// Both maps start null, as does DiffuseColor.Texture, so a new material has no textures
        /// until one is assigned.
        /// </summary>
        public Texture AlphaTransparencyMap { get; set; }
        public Texture BumpMap { get; set; }
        public double IOR { get; set; } = 1;
        public double Roughness { get; set; } = 1;
        public double Metalness { get; set; } = 0;
        public double Reflectivity { get; set; } = 0;
        public double Transparency { get; set; } = 0;
    }
}
