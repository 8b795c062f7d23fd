using System.Collections.Generic;
using System.Linq;

namespace Torritix.Obviria.Update.Operations.Domain.LegacyRALTARIO.UpdatesAnalyzer.UpdateObjects
{
    /// <summary>
    /// A node of the dependency tree: an update, the prerequisites it needs (children), the nodes
    /// that need it (parents) and the top-level nodes of the trees it belongs to (roots). The lists
    /// are never null.
    /// </summary>
    public class DependencyTreeNode
    {
        public DependencyTreeNode(ComponentInfo component, string identifier)
        {
            Component = component;
            Identifier = identifier;
        }

        public ComponentInfo Component { get; private set; }

        /// <summary>
        /// The package identifier of Component.
        /// </summary>
        public string Identifier { get; private set; }

        public List<DependencyTreeNode> ChildDependencyComponents { get; set; } = new List<DependencyTreeNode>();

        public List<DependencyTreeNode> ParentDependencyComponent { get; set; } = new List<DependencyTreeNode>();

        public List<DependencyTreeNode> RootComponentNode { get; set; } = new List<DependencyTreeNode>();

        /// <summary>
        /// Adds a prerequisite of this node: a new child node with the given children and roots,
        /// whose parent is this node.
        /// </summary>
        public void AddChild(ComponentInfo component, string identifier, List<DependencyTreeNode> children, List<DependencyTreeNode> rootNodes)
        {
            DependencyTreeNode child = new DependencyTreeNode(component, identifier);
            child.ChildDependencyComponents = children ?? new List<DependencyTreeNode>();
            child.ParentDependencyComponent = new List<DependencyTreeNode> { this };
            child.RootComponentNode = rootNodes ?? new List<DependencyTreeNode>();
            ChildDependencyComponents.Add(child);
        }

        /// <summary>
        /// This node followed by every node below it, depth first.
        /// </summary>
        public IEnumerable<DependencyTreeNode> GetFlattenedTreeNodes()
        {
            return new[] { this }.Concat(ChildDependencyComponents.SelectMany(child => child.GetFlattenedTreeNodes()));
        }
    }
}
