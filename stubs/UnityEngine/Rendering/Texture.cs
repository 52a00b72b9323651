// Stands in for the Unity engine's Texture and RenderTexture: sizes and sampling settings held as values,
// temporary render textures and the active one (no pixels are kept).
namespace UnityEngine
{
	public partial class Texture : Object
	{
		int m_Width;
		int m_Height;

		public virtual int width { get { return m_Width; } set { m_Width = value; } }
		public virtual int height { get { return m_Height; } set { m_Height = value; } }

		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
		public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
		public int anisoLevel { get; set; } = 1;

		/// <summary>The size of one texel: 1/width, 1/height.</summary>
		public Vector2 texelSize { get { return new Vector2(1f / width, 1f / height); } }
	}

	public partial class RenderTexture : Texture
	{
		public static RenderTexture active { get; set; }

		internal RenderTexture(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
		{
			RenderTexture texture = new RenderTexture(width, height);
			texture.name = "TempBuffer " + texture.GetInstanceID() + " " + width + "x" + height;
			return texture;
		}

		public static void ReleaseTemporary(RenderTexture temp)
		{
			if (temp == null) return;
			if (active == temp) active = null;
			Destroy(temp);
		}
	}
}
