using System.Collections.Generic;

namespace LightboxCore.Model
{
    /// <summary>
    /// A node of a tree, with its children
    /// </summary>
    public class TreeNode<T>
    {
        public T Data { get; set; }
        public List<TreeNode<T>> Children { get; } = new List<TreeNode<T>>();

        public TreeNode(T data)
        {
            Data = data;
        }
    }
}
