/*
 * A generic tree node whose parent link is kept in step with the parent's child list. A builder
 * turns a flat item list and a parent-lookup function into a tree hung under a root node whose
 * Data is null.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Serialization {
    public class TreeNode<Type> where Type : class {
        TreeNode<Type> _parent;

        public Type Data { get; set; }

        public List<TreeNode<Type>> Children { get; set; }

        public TreeNode(Type data) {
            this.Data = data;
            this.Children = new List<TreeNode<Type>>();
        }

        public TreeNode<Type> Parent {
            get { return _parent; }
            // Detaches the node from the old parent's Children before attaching it, so the node
            // sits in at most one child list; setting the same parent again moves it to the end of
            // that list.
            set {
                if (_parent != null)
                    _parent.Children.Remove(this);
                _parent = value;
                if (_parent != null)
                    _parent.Children.Add(this);
            }
        }

        public static TreeNode<Type> CreateTreeFromParents(List<Type> items, Func<Type, Type> parentFunc) {
            // Parents met before their own entry hang under the root until that entry is processed
            // and reparents them. With items [B, A] where B's parent is A, A is first created
            // under the root with B beneath it, and then A, having no parent, is set to the root
            // again. Items are keyed by their own Equals, and a repeated item is only reparented.
            var root = new TreeNode<Type>(default(Type));
            var nodemap = new Dictionary<Type, TreeNode<Type>>();
            for (int i = 0; i < items.Count; ++i) {
                var data = items[i];
                TreeNode<Type> node;
                if (!nodemap.TryGetValue(data, out node)) {
                    node = new TreeNode<Type>(data);
                    nodemap.Add(data, node);
                }
                var parent = parentFunc(data);
                if (parent != null) {
                    TreeNode<Type> parentNode;
                    if (!nodemap.TryGetValue(parent, out parentNode)) {
                        parentNode = new TreeNode<Type>(parent);
                        parentNode.Parent = root;
                        nodemap.Add(parent, parentNode);
                        node.Parent = parentNode;
                    } else {
                        node.Parent = parentNode;
                    }
                } else {
                    node.Parent = root;
                }
            }
            return root;
        }

    }

}
