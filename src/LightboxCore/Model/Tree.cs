namespace LightboxCore.Model
{
    /// <summary>
    /// A tree of data, from its root node
    /// </summary>
    public class Tree<T>
    {
        public TreeNode<T> Root { get; set; }

        public Tree()
        {
        }

        public Tree(TreeNode<T> root)
        {
            Root = root;
        }
    }
}
