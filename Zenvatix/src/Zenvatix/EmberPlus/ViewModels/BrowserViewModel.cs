/*
 * Drives an Ember+ tree browser. The connect command opens an S101 client to DeviceIP and
 * DevicePort and asks for the top-level directory, and each reply is turned into
 * EmberNodeViewModel entries in EmberTree. Nodes and functions become branches, and parameters
 * become leaves that may show a value. Child view models call back into Explore and Invoke, which
 * pass their path on to the current client, so OnDeviceConnect must have run before either is
 * used. Connect, close and these callbacks share the one client field, which each connect replaces
 * after disconnecting the previous client.
 */
namespace Zenvatix.EmberPlus.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using Zenvatix.Mvvm;
    using System.Windows;

    public class BrowserViewModel : ViewModelBase
    {
        #region Public Properties

        public string DeviceIP
        {
            get
            {
                return _deviceIP;
            }
            set
            {
                _deviceIP = value;
                RaisePropertyChanged("DeviceIP");
            }
        }

        public ushort DevicePort
        {
            get
            {
                return _devicePort;
            }
            set
            {
                _devicePort = value;
                RaisePropertyChanged("DevicePort");
            }
        }

        /// <summary>
        /// Bound command that runs OnDeviceConnect; its argument is ignored.
        /// </summary>
        public DelegateCommand DeviceConnect { set; get; }
      

        /// <summary>
        /// Roots of the displayed tree. The response handler treats EmberTree[0] as the single
        /// root, and every later element is placed beneath it.
        /// </summary>
        public ObservableCollection<EmberNodeViewModel> EmberTree { get; set; }

        /// <summary>
        /// Bound command that runs OnClose.
        /// </summary>
        public DelegateCommand Close { get; set; }

        #endregion

        #region Private Fields

        private string _deviceIP;
        private ushort _devicePort;
        /// <summary>
        /// Null until the first connect; Explore and Invoke rely on a connect having set it.
        /// </summary>
        private TestingEmberPlusApp.S101Client _emberClient;
        #endregion



        #region ctor

        public BrowserViewModel()
        {
            DeviceConnect = new DelegateCommand(OnDeviceConnect);
            Close = new DelegateCommand(OnClose);
            EmberTree = new ObservableCollection<EmberNodeViewModel>();
            
            DeviceIP = "10.25.25.55";

            DevicePort = 9000;
            // Placeholder tree shown before any connect: a root with path {1} and four children
            // with paths {1,1} to {1,4}. Passing isLeaf true gives them no explore button.
            // OnDeviceConnect clears it.
            EmberNodeViewModel empty = new EmberNodeViewModel(this, "Instructions...", new int[] { 1 }, true);
            empty.Children.Add(new EmberNodeViewModel(this, "Enter the IP address of the Ember+ device", new int[] { 1, 1 }, true));
            empty.Children.Add(new EmberNodeViewModel(this, "Enter the port number (e.g. 9000)", new int[] { 1, 2 }, true));
            empty.Children.Add(new EmberNodeViewModel(this, "And click connect", new int[] { 1, 3 }, true));
            empty.Children.Add(new EmberNodeViewModel(this, "Drill down to explore the tree", new int[] { 1, 4 }, true));
            EmberTree.Add(empty);

        }

        #endregion

        #region Private methods

        private void OnDeviceConnect(object sender)
        {
            // Any earlier client is disconnected before the field is replaced, so only one
            // connection is opened from here at a time.
            if (_emberClient != null)
            {
                _emberClient.Disconnect();
            }
            _emberClient = new TestingEmberPlusApp.S101Client(DeviceIP, DevicePort, false, 3000);
            // The handler is attached before the directory request is sent, so the first reply
            // already has somewhere to go.
            _emberClient.OnEmberResponse = OnEmberResponse;
            // The tree is cleared before the request so that OnEmberResponse finds it empty and
            // adopts the first root-level node as EmberTree[0].
            EmberTree.Clear();

            // Deeper levels are asked for later through Explore, one node path at a time.
            _emberClient.GetDirectory();


        }

        /// <summary>
        /// Responses can arrive off the UI thread, so every change to a collection goes through the
        /// dispatcher. The checks for an empty tree and the EmberTree[0] lookups, however, run on
        /// the calling thread, so the add of a root element is waited for.
        /// </summary>
        private void OnEmberResponse(Zenvatix.SimplSharp.EmberPlus.Glow.GlowDocument doc)
        {
            if(doc != null)
            {
                // This is an explicit cast, so a root of another type throws here, while a null
                // root gives null and is skipped by the next check.
                var root = (Zenvatix.SimplSharp.EmberPlus.Glow.GlowRootElementCollection) doc.Root;
                if (root != null)
                {
                    foreach (var child in root.Children)
                    {
                        // An element whose parent path equals its own path, for example both
                        // {1,2}, is passed over entirely.
                        if (!child.parentPath.Value.SequenceEqual(child.path.Value))
                        {
                            if (child is TestingEmberPlusApp.Glow.GlowNode.GlowQualifiedNode)
                            {
                                var node = (TestingEmberPlusApp.Glow.GlowNode.GlowQualifiedNode)child;
                                var parentPath = node.parentPath.Value;
                                var nodePath = node.path.Value;

                                var nodeName = node.Name;

                                // A node whose parent path is empty becomes the root only while
                                // the tree is still empty; the dispatcher adds it before this
                                // thread goes on. Later nodes are placed beneath EmberTree[0],
                                // which throws if the tree is empty and the element is not at root
                                // level.
                                if(this.EmberTree.Count == 0 && parentPath.Length == 0)
                                {
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        EmberTree.Add(new EmberNodeViewModel(this, nodeName, nodePath));
                                    }));
                                }
                                else
                                {
                                    // Worked case: for nodePath {1,3}, LocateNodeByPath checks
                                    // index 0 and returns EmberTree[0] when that root's first path
                                    // element is 1. For {1,3,2} it goes one level further, to the
                                    // child whose element 1 is 3.
                                    var parentVMNode = EmberTree[0].LocateNodeByPath(nodePath, 0);
                                    if(parentVMNode != null)
                                    {
                                        // BeginInvoke queues the add without waiting, because
                                        // nothing later on this thread reads the result.
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            parentVMNode.Children.Add(new EmberNodeViewModel(this, nodeName, nodePath));
                                        }));

                                    }

                                }
                            }
                            else
                                if (child is TestingEmberPlusApp.Glow.GlowParameter.GlowQualifiedParameter)
                            {
                                var qualParam = (TestingEmberPlusApp.Glow.GlowParameter.GlowQualifiedParameter)child;
                                var paramPath = qualParam.path.Value;

                               var nodeName = qualParam.Name;

                                // Parameters are never adopted as the root; they are always looked
                                // up beneath EmberTree[0].
                                var parentVMNode = EmberTree[0].LocateNodeByPath(paramPath, 0);
                                if (parentVMNode != null)
                                {
                                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                    {
                                        // isLeaf true hides the explore button, since a parameter
                                        // has no directory to fetch.
                                        var newNode = new EmberNodeViewModel(this, nodeName, paramPath, true);
                                        var contents = qualParam.contents as TestingEmberPlusApp.Glow.GlowParameter.GlowParameterContents;

                                        // Only integer, string, path and boolean values are turned
                                        // into text. Any other value type leaves ParameterValue
                                        // null and ShowParameterValue false.
                                        if(contents.Value != null)
                                        {
                                            if (contents.Value is TestingEmberPlusApp.Ember.DataInteger)
                                            {
                                                newNode.ParameterValue = ((contents.Value as TestingEmberPlusApp.Ember.DataInteger)).Value.ToString();
                                            }
 
                                            if (contents.Value is TestingEmberPlusApp.Ember.DataString)
                                            {
                                                newNode.ParameterValue = ((contents.Value as TestingEmberPlusApp.Ember.DataString)).Value;
                                            }

                                            if (contents.Value is TestingEmberPlusApp.Ember.DataPath)
                                            {
                                                newNode.ParameterValue = ((contents.Value as TestingEmberPlusApp.Ember.DataPath)).Value.ToString();
                                            }

                                            if (contents.Value is TestingEmberPlusApp.Ember.DataBoolean)
                                            {
                                                newNode.ParameterValue = ((contents.Value as TestingEmberPlusApp.Ember.DataBoolean)).Value.ToString();
                                            }

                                            if (newNode.ParameterValue != null)
                                            {
                                                newNode.ShowParameterValue = true;
                                            }
                                        }

                                        // A parameter already under the parent with an equal path
                                        // is replaced at its index instead of being added again.
                                        // Repeated replies for one parameter therefore update the
                                        // value shown, not the number of entries.
                                        EmberNodeViewModel existingNode = null;
                                        int existingIndex = -1;

                                        if (parentVMNode.Children.Count > 0)
                                        {
                                            existingNode = parentVMNode.Children.FirstOrDefault(x => x.NodePathArray.SequenceEqual(paramPath));
                                            // When no child matched, existingNode is null and
                                            // IndexOf gives -1, which leads to the add branch.
                                            existingIndex = parentVMNode.Children.IndexOf(existingNode);
                                        }

                                        if(existingIndex != -1)
                                        {
                                            parentVMNode.Children[existingIndex] = newNode;
                                        }
                                        else
                                        {
                                            parentVMNode.Children.Add(newNode);

                                        }
                                    }));

                                }
                            }
                            else
                                if (child is TestingEmberPlusApp.Glow.GlowFunction.GlowQualifiedFunction)
                            {
                                // Functions take the same root-or-child path as nodes, but are
                                // flagged IsFunction so that their button invokes them instead of
                                // exploring.
                                var node = (TestingEmberPlusApp.Glow.GlowFunction.GlowQualifiedFunction)child;
                                var parentPath = node.parentPath.Value;
                                var nodePath = node.path.Value;

                                var nodeName = node.Name;

                                if (this.EmberTree.Count == 0 && parentPath.Length == 0)
                                {
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        var newNode = new EmberNodeViewModel(this, nodeName, nodePath);
                                        // IsFunction raises no change notification, so it is set
                                        // before the node is added to the tree.
                                        newNode.IsFunction = true;
                                        EmberTree.Add(newNode);
                                    }));
                                }
                                else
                                {
                                    var parentVMNode = EmberTree[0].LocateNodeByPath(nodePath, 0);
                                    if (parentVMNode != null)
                                    {
                                        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                        {
                                            var newNode = new EmberNodeViewModel(this, nodeName, nodePath);
                                            newNode.IsFunction = true;
                                            parentVMNode.Children.Add(newNode);
                                        }));

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only the connection is closed; EmberTree and the client field keep their contents.
        /// </summary>
        private void OnClose(object sender)
        {
            if (_emberClient != null)
            {
                _emberClient.Disconnect();
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Called from EmberNodeViewModel.OnExplore with the node's path to request that node's
        /// directory; replies reach OnEmberResponse through the handler set on connect.
        /// </summary>
        public void Explore(int[] path)
        {
            _emberClient.GetDirectory(path);
        }
        /// <summary>
        /// Called from EmberNodeViewModel.OnExplore instead of Explore when the node is flagged
        /// IsFunction.
        /// </summary>
        public void Invoke(int[] path)
        {
            _emberClient.InvokeFunction(path);
        }
        #endregion
    }
}
