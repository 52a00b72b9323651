namespace Drasario.Graphics
{
	//
	// Summary:
	//     Which graphics API is being used.
	public enum GraphicsAPI : byte
	{
		Unknown = 0,
		OpenGL = 1,
		OpenGLES = 2,
		OpenGLESEmulated = 3,
		Direct3D = 4,
		/// <summary>
		/// Count follows the last entry, so it equals 5, the number of real APIs.
		/// </summary>
		Count
	}
}
