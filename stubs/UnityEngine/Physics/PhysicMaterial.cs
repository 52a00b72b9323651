// Stands in for the Unity engine's physics material: a holder of friction and bounce values (the stand-in has
// no contact solver that reads them).
namespace UnityEngine
{
	public partial class PhysicMaterial : Object
	{
		public PhysicMaterial(string name) { this.name = name; }

		public float dynamicFriction { get; set; } = 0.6f;
		public float staticFriction { get; set; } = 0.6f;
		public float bounciness { get; set; }
	}
}
