// Stands in for the Unity engine's AsyncOperation: the stand-in does its work at once, so the operations it
// hands out are done.
namespace UnityEngine
{
	public partial class AsyncOperation : YieldInstruction
	{
		bool m_IsDone;

		internal AsyncOperation(bool isDone) { m_IsDone = isDone; }

		public bool isDone { get { return m_IsDone; } }
	}
}
