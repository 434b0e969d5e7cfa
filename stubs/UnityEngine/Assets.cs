// Stand-in for Unity rendering assets and components: textures, sprites, renderers, mesh filters
// and the animator. They hold their data; nothing is drawn.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!isReadable) throw new UnityException("Texture is not readable.");
            pixels = (Color32[])colors.Clone();
        }

        /// <summary>
        /// This stub's Apply only clears isReadable when asked. Unity also uploads the pixels to
        /// the GPU, which this stub never does.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
    }

    public class UnityException : System.Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Renderer : Component { }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}
