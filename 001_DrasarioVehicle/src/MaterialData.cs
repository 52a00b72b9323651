using UnityEngine;


namespace Drasario.Vehicle
{
    // Contains data about material properties
    // Such data is stored separately per physic material, different from material

    // It's possible to change material properties at simulation start time or during simulation,
    // but not for physic material
    // So, changing the physic material properties will change to another physic material
    // which has its own material data

    public class MaterialData
    {
        // The associated renderer material
        private Material _material = null;

        // The associated material name
        private string _materialName = null;

        // The associated material category
        private MaterialCategory _materialCategory = MaterialCategory.Count;

        // The associated physic material
        private PhysicMaterial _physicMaterial = null;

        // Whether the material is a ground
        private bool _isGround = false;

        // Dynamic material factors
        private float _rearAxleExtraLateralFrictionScale = 0.0f;
        /// <summary>
        /// The front and rear axles each get their own lateral and longitudinal scale so that one
        /// surface can grip the two axles differently.
        /// </summary>
        private float _frontAxleExtraLateralFrictionScale = 0.0f;
        private float _rearAxleExtraLongitudinalFrictionScale = 0.0f;
        private float _frontAxleExtraLongitudinalFrictionScale = 0.0f;
        private float _dampingCoefficient = 0.0f;
        private float _lateralDampingCoefficient = 0.0f;



        /// <summary>
        /// Front values come before rear values in this parameter list, while the fields declare
        /// rear first; callers must pass the arguments in parameter order.
        /// </summary>
        internal MaterialData(Material material, string materialName, MaterialCategory materialCategory,
            PhysicMaterial physicMaterial, bool isGround, float frontAxleExtraLateralFrictionScale,
            float frontAxleExtraLongitudinalFrictionScale, float rearAxleExtraLateralFrictionScale,
            float rearAxleExtraLongitudinalFrictionScale, float dampingCoefficient, float lateralDampingCoefficient)
        {
            // Every value is set only here, and the getters below are read-only, so a MaterialData
            // never changes after it is built.
            _material = material;
            _materialName = materialName;
            _materialCategory = materialCategory;
            _physicMaterial = physicMaterial;
            _isGround = isGround;
            _frontAxleExtraLateralFrictionScale = frontAxleExtraLateralFrictionScale;
            _frontAxleExtraLongitudinalFrictionScale = frontAxleExtraLongitudinalFrictionScale;
            _rearAxleExtraLateralFrictionScale = rearAxleExtraLateralFrictionScale;
            _rearAxleExtraLongitudinalFrictionScale = rearAxleExtraLongitudinalFrictionScale;
            _dampingCoefficient = dampingCoefficient;
            _lateralDampingCoefficient = lateralDampingCoefficient;
        }

        public Material Material
        {
            get { return _material; }
        }

        public string MaterialName
        {
            get { return _materialName; }
        }

        public MaterialCategory MaterialCategory
        {
            get { return _materialCategory; }
        }

        public PhysicMaterial PhysicMaterial
        {
            get { return _physicMaterial; }
        }

        /// <summary>
        /// True only when the source material flagged itself as ground; Road and RoadSide
        /// categories come from the same flag.
        /// </summary>
        public bool IsGround
        {
            get { return _isGround; }
        }

        public float FrontAxleExtraLateralFrictionScale
        {
            get { return _frontAxleExtraLateralFrictionScale; }
        }

        public float FrontAxleExtraLongitudinalFrictionScale
        {
            get { return _frontAxleExtraLongitudinalFrictionScale; }
        }

        public float RearAxleExtraLateralFrictionScale
        {
            get { return _rearAxleExtraLateralFrictionScale; }
        }

        public float RearAxleExtraLongitudinalFrictionScale
        {
            get { return _rearAxleExtraLongitudinalFrictionScale; }
        }

        public float DampingCoefficient
        {
            get { return _dampingCoefficient; }
        }

        public float LateralDampingCoefficient
        {
            get { return _lateralDampingCoefficient; }
        }
    }
}
