/*
 * Builds one PhysicMaterial and one MaterialData per material key, the first space-separated word
 * of a renderer material's name, from float properties on that material, and assigns the physic
 * material to mesh colliders. Add creates the pair the first time a key appears and reuses it
 * afterwards; TryGetMaterialDataFromMeshCollider goes back from a collider's physic material name
 * to the same key. A default entry can be marked for callers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class MeshColliderToMaterial : MonoBehaviour
    {
        // Dictionary from material name to material data
        private Dictionary<string, MaterialData> _materialNameToMaterialData = new Dictionary<string, MaterialData>();

        // List of all materials
        private List<Material> _materials = new List<Material>();

        private MaterialData _defaultMaterialData = null;



        public MaterialData DefaultMaterialData
        {
            get { return _defaultMaterialData; }
        }

        public Material[] Materials
        {
            // Returns a new array on each call.
            get { return _materials.ToArray(); }
        }

        // Assume the settings on the variables are correct
        private MaterialCategory GetMaterialCategory(Material material)
        {
            // Decided from the full name with case-sensitive substring tests: a ground material
            // containing Asphalt is Road, any other ground is RoadSide, a non-ground name
            // containing Obstacle is Obstacle, and everything else is Wall.
            var materialName = material.name;
            
            // Ground
            if (material.GetFloat("IsGround") == 1.0f)
            {
                // Asphalt
                if (materialName.Contains("Asphalt"))
                    return MaterialCategory.Road;

                // Gravel / Sand / Grass / ...
                return MaterialCategory.RoadSide;
            }

            // Obstacle
            if (materialName.Contains("Obstacle"))
                return MaterialCategory.Obstacle;
            
            // Wall / Barrier / ...
            return MaterialCategory.Wall;
        }

        public void Add(MeshCollider collider, Material material, bool isDefaultMaterial = false)
        {
            // Split the material name by space as we may have multiple materials using the same name
            var fullMaterialName = material.name;
            // E.g. "Asphalt (Instance)" gives the key "Asphalt", so materials sharing a first word
            // share one entry.
            var materialName = fullMaterialName.Split(new char[]{' '})[0];

            // If we haven't add this material yet
            MaterialData materialData;
            // Only the first material seen for a key supplies the properties; later ones with that
            // key reuse its entry and their own values are ignored.
            if (!_materialNameToMaterialData.TryGetValue(materialName, out materialData))
            {
                // Naming the physic material with the key is what lets the lookup method find the
                // entry again.
                var physicMaterial = new PhysicMaterial(materialName);
                physicMaterial.dynamicFriction = material.GetFloat("DynamicFriction");
                physicMaterial.staticFriction = material.GetFloat("StaticFriction");
                physicMaterial.bounciness = material.GetFloat("Bounciness");

                var frontAxleExtraLateralFrictionScale = material.GetFloat("ExtraLateralFrictionScale");
                var frontAxleExtraLongitudinalFrictionScale = material.GetFloat("ExtraLongitudinalFrictionScale");
                var rearAxleExtraLateralFrictionScale = material.GetFloat("RearAxleExtraLateralFrictionScale");
                // A rear value of -1 falls back to the front axle value.
                if (rearAxleExtraLateralFrictionScale == -1.0f)
                    rearAxleExtraLateralFrictionScale = frontAxleExtraLateralFrictionScale;
                var rearAxleExtraLongitudinalFrictionScale = material.GetFloat("RearAxleExtraLongitudinalFrictionScale");
                if (rearAxleExtraLongitudinalFrictionScale == -1.0f)
                    rearAxleExtraLongitudinalFrictionScale = frontAxleExtraLongitudinalFrictionScale;

                materialData = new MaterialData(material, materialName, GetMaterialCategory(material),
                    physicMaterial, material.GetFloat("IsGround") == 1.0f, frontAxleExtraLateralFrictionScale,
                    frontAxleExtraLongitudinalFrictionScale, rearAxleExtraLateralFrictionScale,
                    rearAxleExtraLongitudinalFrictionScale, material.GetFloat("DampingCoefficient"),
                    material.GetFloat("LateralDampingCoefficient"));

                _materialNameToMaterialData.Add(materialName, materialData);
                // Holds one material per key, in the order keys were first seen.
                _materials.Add(material);
            }

            collider.sharedMaterial = materialData.PhysicMaterial;

            // The last call flagged as default wins.
            if (isDefaultMaterial)
                _defaultMaterialData = materialData;
        }

        public bool TryGetMaterialDataFromMeshCollider(MeshCollider collider, out MaterialData materialData)
        {
            var physicMaterial = collider.sharedMaterial;
            // A collider without a physic material yields false and a null result.
            if (physicMaterial == null)
            {
                materialData = null;
                return false;
            }

            var fullMaterialName = physicMaterial.name;
            // Same split as Add, so the key matches the name Add gave the physic material.
            var materialName = fullMaterialName.Split(new char[]{' '})[0];
            return _materialNameToMaterialData.TryGetValue(materialName, out materialData);
        }
    }
}
