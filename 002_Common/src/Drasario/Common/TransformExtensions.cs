/*
 * Extension methods on Unity's Transform that search the hierarchy by name or component type, copy
 * and decompose transforms, convert between local and world space, and pick the nearest of several
 * transforms. The recursive searches visit children depth-first in child order, testing each child
 * before its subtree. Single-result versions stop at the first hit, while array versions collect
 * every hit into a List that the ref overloads append to. Names must match exactly unless
 * allowIncompleteName is true, in which case a string.Contains substring match also counts.
 */
using UnityEngine;
using System;
using System.Collections.Generic;


namespace Drasario.Common
{
    public static class TransformExtensions
    {
        #region Search
        
        /// <summary>
        /// Walks up through parent links from childCandidate. The result is true when transform is
        /// childCandidate itself or any of its ancestors, and false for a null childCandidate.
        /// </summary>
        public static bool IsParentOf(this Transform transform, Transform childCandidate)
        {
            for (Transform current = childCandidate; current != null; current = current.parent)
            {
                if (current == transform)
                {
                    return true;
                }
            }
            return false;
        }

        public static Transform FindParentRecursively(this Transform transform, string name, bool allowIncompleteName = false)
        {
            // An empty name short-circuits and returns the starting transform itself rather than a
            // parent.
            if (name == string.Empty)
            {
                return transform;
            }

            // Only ancestors are tested, never transform itself. Each call climbs one level, and
            // the method returns null once the root has been passed without a match.
            if (transform.parent != null)
            {
                if (transform.parent.name == name || (allowIncompleteName && transform.parent.name.Contains(name)))
                {
                    return transform.parent;
                }
                else
                {
                    return FindParentRecursively(transform.parent, name, allowIncompleteName);
                }
            }
            else
            {
                return null;
            }
        }

        public static Transform FindChild(this Transform transform, string name, bool allowIncompleteName = false)
        {
            // The exact-name case goes to transform.FindChild(name). The substring branch below
            // scans direct children only and returns the first match in child order.
            if (!allowIncompleteName)
            {
                return transform.FindChild(name);
            }

            foreach (Transform child in transform)
            {
                if (child.name.Contains(name))
                {
                    return child;
                }
            }

            return null;
        }

        public static Transform FindChildRecursively(this Transform transform, string name, bool allowIncompleteName = false)
        {
            // Depth-first: a child's whole subtree is searched before the next sibling. With
            // children A, which holds a descendant named X, and a sibling named X, the descendant
            // under A is returned rather than the shallower sibling.
            foreach (Transform child in transform)
            {
                if (child.name == name || (allowIncompleteName && child.name.Contains(name)))
                {
                    return child;
                }
                var result = FindChildRecursively(child, name, allowIncompleteName);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        public static Transform[] FindChildren(this Transform transform, string name, bool allowIncompleteName = false)
        {
            // Starts the ref overload with a fresh list, so only direct children are examined.
            List<Transform> transforms = new List<Transform>();
            FindChildren(transform, name, ref transforms, allowIncompleteName);
            return transforms.ToArray();
        }

        public static void FindChildren(this Transform transform, string name, ref List<Transform> foundChildren, bool allowIncompleteName = false)
        {
            // Appends to foundChildren without clearing it, so results from several roots can be
            // gathered into one list. Grandchildren are not visited.
            foreach (Transform child in transform)
            {
                if (child.name == name || (allowIncompleteName && child.name.Contains(name)))
                {
                    foundChildren.Add(child);
                }
            }
        }

        public static Transform[] FindChildrenRecursively(this Transform transform, string name, bool allowIncompleteName = false)
        {
            List<Transform> transforms = new List<Transform>();
            FindChildrenRecursively(transform, name, ref transforms, allowIncompleteName);
            return transforms.ToArray();
        }

        public static void FindChildrenRecursively(this Transform transform, string name, ref List<Transform> foundChildren, bool allowIncompleteName = false)
        {
            // Tests every descendant in pre-order and keeps all matches; transform itself is never
            // included.
            foreach (Transform child in transform)
            {
                if (child.name == name || (allowIncompleteName && child.name.Contains(name)))
                {
                    foundChildren.Add(child);
                }

                FindChildrenRecursively(child, name, ref foundChildren, allowIncompleteName);
            }
        }

        public static void DestroyChildren(this Transform transform)
        {
            // Removes the last child on each pass. DestroyImmediate removes it at once, which
            // lowers childCount so the loop ends when no children remain.
            while(transform.childCount != 0)
            {
                UnityEngine.Object.DestroyImmediate(transform.GetChild(transform.childCount - 1).gameObject);
            }
        }

        public static T FindComponentRecursively<T>(this Transform transform) where T : Component
        {
            return (T)transform.FindComponentRecursively(typeof(T));
        }

        public static T FindChildComponentRecursively<T>(this Transform transform) where T : Component
        {
            return (T)transform.FindChildComponentRecursively(typeof(T));
        }

        /// <summary>
        /// Checks transform's own GameObject before any descendant, unlike
        /// FindChildComponentRecursively, which skips transform itself.
        /// </summary>
        public static Component FindComponentRecursively(this Transform transform, Type type)
        {
            var tempComponent = transform.GetComponent(type);
            if (tempComponent != null)
            {
                return tempComponent;
            }
            return transform.FindChildComponentRecursively(type);
        }

        public static Component FindChildComponentRecursively(this Transform transform, Type type)
        {
            // Uses the same depth-first order as FindChildRecursively, returning the first
            // component found in pre-order, or null when no descendant has one.
            foreach (Transform child in transform)
            {
                var tempComponent = child.gameObject.GetComponent(type);
                if (tempComponent != null)
                {
                    return tempComponent;
                }

                var result = FindChildComponentRecursively(child, type);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        public static T[] FindComponentsRecursively<T>(this Transform transform) where T : Component
        {
            // Array.ConvertAll casts each Component to T; the non-generic search already filtered
            // by typeof(T).
            return Array.ConvertAll(transform.FindComponentsRecursively(typeof(T)), item => (T)item);
        }

        public static T[] FindChildrenComponentsRecursively<T>(this Transform transform) where T : Component
        {
            return Array.ConvertAll(transform.FindChildrenComponentsRecursively(typeof(T)), item => (T)item);
        }

        public static Component[] FindChildrenComponentsRecursively(this Transform transform, Type type)
        {
            List<Component> components = new List<Component>();
            transform.FindChildrenComponentsRecursively(type, ref components);
            return components.ToArray();
        }

        public static void FindChildrenComponentsRecursively(this Transform transform, Type type, ref List<Component> foundComponents)
        {
            // A child's components are added before those of its descendants, so results follow
            // hierarchy pre-order. Transform's own components are not included.
            foreach (Transform child in transform)
            {
                Component[] components = child.gameObject.GetComponents(type);
                if (components != null)
                {
                    foundComponents.AddRange(components);
                }

                child.FindChildrenComponentsRecursively(type, ref foundComponents);
            }
        }

        public static Component[] FindComponentsRecursively(this Transform transform, Type type)
        {
            List<Component> components = new List<Component>();
            // Own components come first, then those of all descendants, appended to the same list.
            var tempComponents = transform.GetComponents(type);
            if (tempComponents != null)
            {
                components.AddRange(tempComponents);
            }

            transform.FindChildrenComponentsRecursively(type, ref components);
            return components.ToArray();
        }
        #endregion

        #region Matrix
        public static void Set(this Transform transform, Transform otherTransform)
        {
            // Copies world position and rotation only; scale is left as it was.
            transform.position = otherTransform.position;
            transform.rotation = otherTransform.rotation;
        }

        public static void SetLocalMatrix(this Transform transform, Matrix4x4 matrix)
        {
            // Writes local values, so the matrix is read as relative to the parent, the same space
            // GetLocalMatrix produces.
            transform.localPosition = matrix.GetPosition();
            transform.localRotation = matrix.GetRotation();
            transform.localScale = matrix.GetScale();
        }
        #endregion

        #region Space Conversion

        /// <summary>
        /// Returns the root-nodes relative matrix.
        /// </summary>
        public static Matrix4x4 GetLocalMatrix(this Transform transform)
        {
            // Built from local position, rotation and scale, so it maps this transform's space
            // into its parent's space, not into world space.
            return Matrix4x4.TRS(transform.localPosition, transform.localRotation, transform.localScale);
        }

        /// <summary>
        /// Transforms point from world space to local space.
        /// </summary>
        public static Vector3 GetLocalPoint(this Transform transform, Vector3 point)
        {
            return transform.InverseTransformPoint(point);
        }

        /// <summary>
        /// Transforms vector from world space to local space.
        /// </summary>
        public static Vector3 GetLocalVector(this Transform transform, Vector3 vector)
        {
            // InverseTransformDirection applies only rotation and ignores position and scale,
            // unlike GetLocalPoint.
            return transform.InverseTransformDirection(vector);
        }

        /// <summary>
        /// Transforms point from local space to world space.
        /// </summary>
        public static Vector3 GetPoint(this Transform transform, Vector3 localVector)
        {
            return transform.TransformPoint(localVector);
        }

        /// <summary>
        /// Transforms vector from local space to world space.
        /// </summary>
        public static Vector3 GetVector(this Transform transform, Vector3 localVector)
        {
            // Like GetLocalVector in reverse, it applies rotation only, so the result is
            // independent of position and scale.
            return transform.TransformDirection(localVector);
        }

        #endregion

        #region Utils

        /// <summary>
        /// Gets closest transform from a given transform.
        /// </summary>
        /// <param name="transform">A transform.</param>
        /// <param name="candidateTransforms">Candidate transforms.</param>
        /// <returns>Closest transform.</returns>
        public static Transform GetClosestTransform(this Transform transform, Transform[] candidateTransforms)
        {
            // A single candidate is returned without any distance check. An empty array skips the
            // loop and returns null.
            if (candidateTransforms.Length == 1)
            {
                return candidateTransforms[0];
            }

            float distance = float.MaxValue;
            int closestIndex = -1;

            for (int i = 0; i < candidateTransforms.Length; i++)
            {
                float candidateDistance = candidateTransforms[i].position.SqrDistance(transform.position);
                // Only a strictly smaller distance replaces the best so far, so the earlier
                // candidate wins a tie. For example, distances 4, 1, 1 select index 1.
                if (candidateDistance >= distance)
                {
                    continue;
                }

                distance = candidateDistance;
                closestIndex = i;
            }

            if (closestIndex != -1)
            {
                return candidateTransforms[closestIndex];
            }

            return null;
        }

        public static t_type GetComponentInParent<t_type>( this Transform transform, bool includeInactive ) where t_type : Component
        {
            // Returns the first element GetComponentsInParent gives, or null when the array is
            // empty; includeInactive is passed through.
            t_type[] components = transform.GetComponentsInParent<t_type>(includeInactive);

            if (components.Length == 0)
                return null;

            return components[0];
        }

        public static t_type GetComponentInChildren<t_type>( this Transform transform, bool incudeInactive ) where t_type : Component
        {
            // Same pattern over GetComponentsInChildren: the first element, or null when none is
            // found.
            t_type[] components = transform.GetComponentsInChildren<t_type>(incudeInactive);
            if ( components.Length == 0 )
                return null;

            return components[0]; 
        }
        #endregion
    }
}
