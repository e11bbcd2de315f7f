/*
 * Holds one entry of the Ember+ tree for display: a name, a numeric path, child entries and flags
 * for the explore button, expansion and a parameter value. Its explore command sends the path back
 * to the owning BrowserViewModel, which invokes it for functions and requests its directory for
 * anything else. LocateNodeByPath walks down through the children to find where a newly received
 * element belongs.
 */
namespace Zenvatix.EmberPlus.ViewModels
{
    using System.Collections.ObjectModel;
    using Zenvatix.Mvvm;

    public class EmberNodeViewModel : ViewModelBase
    {
        #region Public Properties

        public DelegateCommand Explore { get; set; }

        public string NodeName { get; set; }

        /// <summary>
        /// Joins NodePathArray with dots, so {1, 2, 5} gives "1.2.5" and an empty array gives an
        /// empty string.
        /// </summary>
        public string NodePath
        {
            get
            {
                string path = string.Empty;

                for (int i = 0; i < NodePathArray.Length; i++)
                {
                    path = $"{path}{NodePathArray[i]}";
                    if (i < NodePathArray.Length - 1)
                    {
                        path = path + ".";
                    }
                }

                return path;
            }
        }
        public int[] NodePathArray { get; set; }

        public bool ShowExplore
        {
            get
            {
                return _showExplore;
            }
            set
            {
                _showExplore = value;
                RaisePropertyChanged("ShowExplore");

                // Any assignment to ShowExplore also expands the node, whether the button is being
                // shown or hidden.
                IsExpanded = true;
            }
        }

        public bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }
            set
            {
                _isExpanded = value;
                RaisePropertyChanged("IsExpanded");
            }
        }

        public bool ShowParameterValue
        {
            get
            {
                return _showParameterValue;
            }
            set
            {
                _showParameterValue = value;
                RaisePropertyChanged("ShowParameterValue");
            }
        }

        public string ParameterValue 
        {
            get 
            { 
                return _parameterValue; 
            }
            set 
            {
                _parameterValue = value;
                RaisePropertyChanged("ValueParameter");
            }
        }

        /// <summary>
        /// Decides whether OnExplore invokes the node or requests its directory; it raises no
        /// change notification.
        /// </summary>
        public bool IsFunction { get; set; }

        public ObservableCollection<EmberNodeViewModel> Children { get; set; }

        #endregion

        #region Private fields

        private bool _showExplore;
        private bool _isExpanded;
        private bool _showParameterValue;
        private string _parameterValue;
        private BrowserViewModel _parentVM;

        #endregion

        #region ctor

        /// <summary>
        /// Sets a placeholder name and path, which the other constructor overwrites.
        /// </summary>
        public EmberNodeViewModel(BrowserViewModel parent)
        {
            _parentVM = parent;

            NodeName = "ToDo!";
            NodePathArray = new int[] { 1, 2, 3 };
            Children = new ObservableCollection<EmberNodeViewModel>();

            Explore = new DelegateCommand(OnExplore);
        }

        public EmberNodeViewModel(BrowserViewModel parent, string name, int[] path, bool isLeaf = false)
            : this(parent)
        {
            NodeName = name;
            NodePathArray = path;
            // Because ShowExplore also sets IsExpanded, every node made through this constructor
            // starts expanded.
            ShowExplore = !isLeaf;
        }

        #endregion

        #region Private methods

        private void OnExplore(object sender)
        {
            if (IsFunction)
            {
                _parentVM.Invoke(NodePathArray);
            }
            else
            {
                // The button is hidden (and the node expanded) before the directory request goes
                // out.
                ShowExplore = false;
                _parentVM.Explore(NodePathArray);
            }
        }

        /// <summary>
        /// Finds the node that should hold the element at path, assuming path.Length - 2 is its
        /// parent's depth. For path { 1, 2, 5 } the search starts at index 0, moves to the child
        /// whose element 1 is 2, and returns it at index 1. A root-level path, or one whose parent
        /// is not in the tree, gives null; children with shorter paths will throw on the array
        /// indexing.
        /// </summary>
        public EmberNodeViewModel LocateNodeByPath(int[] path, int index)
        {
            // This matches once index reaches the parent's depth. For path {1, 2} that depth is
            // index 0, so a root {1} returns itself.
            if (index == path.Length - 2 && this.NodePathArray[index] == path[index])
            {
                return this;
            }
            if (index >= path.Length - 2)
            {
                return null;
            }

            foreach(var node in Children)
            {
                // Only the first child whose element at the next depth matches is followed; if
                // that branch gives null, no other child is tried.
                if (node.NodePathArray[index + 1] == path[index + 1])
                {
                    return node.LocateNodeByPath(path, index + 1);

                }
            }

            return null;

        }

        #endregion

    }
}
