using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using Microsoft.Win32;

using EnvDTE;
using IOleCommandTarget = Microsoft.VisualStudio.OLE.Interop.IOleCommandTarget;

using CallFlowFramework;

// The View in MVC
using CallFlowFramework.View;

// The ViewModel in MVC - contains Commands (e.g. relaying model events to the viewer)
using CallFlowFramework.ViewModel;

using System.Windows.Forms;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using CodeGenerators.LoadRunner;
using CodeGenerators;

using BuildingBlocksForThreadedDesigns.General;

namespace MideZa.VelteRel
{
    /// <summary>
    /// This is the editor wrapper for the WPF UserControl.
    /// </summary>
    [ComVisible(true)]
    public class WpfEditorPane :
        WindowPane,
        IOleCommandTarget,
        IVsPersistDocData,
        IPersistFileFormat,
        IPersist,
        IVsFileChangeEvents
    {
        #region Constants

        // This is the only file format available
        const uint _fileFormat = 0;

        // This is the extension we are handling
        const string _fileExtension = ".brivevio";

        #endregion

        #region Members

        private CallFlowGraphView _editorView;

        private CallFlowGraphViewModel _editorViewModel;

        private VelteRelPackage _package;

        private string _fileName;

        private bool _isDirty;

        private bool _noScribbleMode;

        private bool _fileChangedTimerSet;

        private IVsFileChangeEx vs_FileChangeEx;

        private uint vs_FileChangeCookie;
        #endregion

        #region Ctor

        private Timer _fileChangeTimer = new Timer();
        

        public WpfEditorPane(VelteRelPackage package, string file_name, Project project)
            : base(null)
        {
            _fileName = file_name;
            _project = project;
            InitializePane(package);
        }
        private Project _project = null;


        /// <summary>
        /// The active project is the project where we will be adding files. The trigger to retrieve the project is the brivevio file being opened (from the project). But,
        /// for work after the brivevio file is open, we need a way to identify the active project. We could cache the project, but the DTE.ActiveSolutionsProject is also
        /// easily available, since there can be only one active presenter open at one time (because of the MVC setup)
        /// </summary>
        private Project _getProject()
        {
            // The project passed to the constructor wins; DTE is consulted only when none was
            // given.
            Project project = _project;
            if (project == null)
            {
                // Retrieving the project from the DTE service
                DTE developmentTools = GetService(typeof(DTE)) as DTE;
                if (developmentTools == null)
                {
                    throw new Exception("Can't get DTE");
                }

                // Only the first of the selected solution projects is used; an empty selection
                // makes GetValue throw rather than return null.
                project = (developmentTools.ActiveSolutionProjects as System.Array).GetValue(0) as Project;
                if (project == null)
                {
                    throw new Exception("Can't get current project");
                }
            }
            return project;
        }

        /// <summary>
        /// Initializes the editor 
        /// </summary>
        void InitializePane(VelteRelPackage package)
        {
            _package = package;

            _editorView = new CallFlowGraphView();

            Content = _editorView;

            // Turned off process-wide, so Forms controls touched from another thread raise no
            // cross-thread exception.
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
        }

        #endregion

        #region Methods

        #region File Change Notification Methods

        private int _setFileChangeNotification(string pszFileName, bool set_up)
        {
            int result = VSConstants.E_FAIL;
            

            if (vs_FileChangeEx == null)
            {
                // Get the FileChange Service
                vs_FileChangeEx = GetService(typeof(SVsFileChangeEx)) as IVsFileChangeEx;
            }

            if (vs_FileChangeEx == null)
            {
                return VSConstants.E_UNEXPECTED;
            }

            if (set_up)
            {
                // Setup file change notification if not already done so.
                if (vs_FileChangeCookie == VSConstants.VSCOOKIE_NIL)
                {
                    // Only attribute, time and size changes are watched; the cookie, not the
                    // return code, decides success.
                    result = vs_FileChangeEx.AdviseFileChange(pszFileName, (uint)(_VSFILECHANGEFLAGS.VSFILECHG_Attr | _VSFILECHANGEFLAGS.VSFILECHG_Time | _VSFILECHANGEFLAGS.VSFILECHG_Size), this, out (vs_FileChangeCookie));
                    if (vs_FileChangeCookie == VSConstants.VSCOOKIE_NIL)
                    {
                        return VSConstants.E_FAIL;
                    }
                }
            }
            else
            {
                if (vs_FileChangeCookie != VSConstants.VSCOOKIE_NIL)
                {
                    result = vs_FileChangeEx.UnadviseFileChange(vs_FileChangeCookie);
                    // The cookie is cleared even if unadvise fails, so a later set-up always
                    // registers again.
                    vs_FileChangeCookie = VSConstants.VSCOOKIE_NIL;
                }
            }

            return result;
        }

        private int _suspendFileChangeNotification(string pszFileName, int fSuspend)
        {
            if (vs_FileChangeEx == null)
            {
                // Get the FileChange Service
                vs_FileChangeEx = GetService(typeof(SVsFileChangeEx)) as IVsFileChangeEx;
            }
            if (vs_FileChangeEx == null)
            {
                return VSConstants.E_UNEXPECTED;
            }
            
            // If file in conflict don't allow resume
            if (fSuspend == 0)
            {
                // Before resuming, the file's timestamp is resynced so the save just written is
                // not reported back as an outside change.
                if(vs_FileChangeEx.SyncFile(pszFileName) == VSConstants.E_FAIL)                
                        return VSConstants.E_FAIL;
            }
            // Suspend/resume and return
            return vs_FileChangeEx.IgnoreFile(vs_FileChangeCookie, null, fSuspend);
        }

        /// <summary>
        /// This function notifies the Running Document Table (RDT) that a document's
        /// attributes have changed (in this case, the 'dirty' state of a document).
        /// This will cause save/don't save dialogs to appear for this document when the
        /// environment is closed.
        /// </summary>
        void _notifyDocChanged()
        {
            // Do nothing if no filename
            if (string.IsNullOrEmpty(_fileName))
            {
                return;
            }

            // Get the IVsRunningDocumentTable service
            IVsRunningDocumentTable pRDT = GetService(typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;

            // Get the DocCookie for the RDT entry
            uint uint32_DocCookie;
            IVsHierarchy pHier_Dummy;
            uint uint32_ItemID;
            IntPtr pUnkData_Dummy;
            // The read lock taken here must be released by UnlockDocument before the result is
            // checked, or the RDT entry stays locked.
            int hr = pRDT.FindAndLockDocument
            (
                (uint)_VSRDTFLAGS.RDT_ReadLock /* Take a read lock to get the cookie     */,
                _fileName                     /* Document we're looking for in moniker  */,
                out pHier_Dummy               /* We don't really care...                */,
                out uint32_ItemID             /* We don't really care...                */,
                out pUnkData_Dummy            /* We don't really care...                */,
                out uint32_DocCookie          /* THIS is what we're REALLY after        */
            );
            // Throws before unlocking; a failed lookup is assumed to have taken no lock.
            ErrorHandler.ThrowOnFailure(hr);

            // Finally notify the document changed
            hr = pRDT.NotifyDocumentChanged(uint32_DocCookie, (uint)__VSRDTATTRIB.RDTA_DocDataReloaded);
            // Unlock the document in the running document table
            pRDT.UnlockDocument((int)_VSRDTFLAGS.RDT_ReadLock, uint32_DocCookie);

            // Checked only after unlocking, so a failed notify still releases the read lock.
            ErrorHandler.ThrowOnFailure(hr);
        }

        #endregion

        #region Loading / saving .brivevio files (XML)
        /// <summary>
        /// Loads the CallFlowGraph (model) from the document.
        /// </summary>
        private void _loadGraph()
        {
            // Create a graph
            CallFlowGraph graph = null;

            // Extract the XML and load it
            try
            {
                if (File.Exists(_fileName))
                {
                    // Any load or deserialize failure is swallowed below, so a corrupt or missing
                    // file opens as an empty graph and a later save overwrites it.
                    XElement root = XElement.Load(_fileName);
                    if (root != null)
                    {
                        graph = CallFlowGraph.Deserialize(root);
                    }
                }
            }
            catch
            {
                // The file could not be loaded or the graph could not be deserialized, 
                // so we just ignore and carry on (i.e. the graph will be null)
            }

            // If no graph was loaded, we will create an entirely new editor
            if (graph == null)
            {
                graph = new CallFlowGraph();
            }
            // Else load existing file

            // Construct the root path of the Graphs
            string graph_root_dir = (_project != null) ? Path.GetDirectoryName(_project.FullName) : new DirectoryInfo(Path.GetDirectoryName(_fileName)).Parent.FullName;

            // Note that each graph is stored in its own
            // folder - so we go up one level and add the
            // path for references
            graph_root_dir = Path.Combine(graph_root_dir, "CallFlowReferences");

            // Now construct the main view model
            if (_editorViewModel != null)
            {
                // A fresh lambda is a different delegate from the one added below, so this removal
                // detaches nothing; each reload leaves the old view model's handler attached.
                _editorViewModel.GenerateScriptAction -= new EventHandler((s, e) => _validateAndGenerateScriptAction(s as CallFlowGraphViewModel));

                _editorViewModel.Modified -= _editorViewModel_Modified;
                _editorViewModel.FileAdded -= _editorViewModel_FileAdded;
                _editorViewModel.FileRemoved -= _editorViewModel_FileRemoved;
            }
            try
            {
                _editorViewModel = new CallFlowGraphViewModel(graph, graph_root_dir);
            }
            catch
            {
                // A graph the designer cannot show (e.g. an unknown telephony type) opens as a new
                // graph, like a file that fails to load.
                _editorViewModel = new CallFlowGraphViewModel(new CallFlowGraph(), graph_root_dir);
            }

            _editorView.DataContext = _editorViewModel;

            // Subscribed after DataContext is set, so every reload rebinds the view and the events
            // to the one new view model.
            _editorViewModel.GenerateScriptAction += new EventHandler((s, e) => _validateAndGenerateScriptAction(s as CallFlowGraphViewModel));

            _editorViewModel.Modified += _editorViewModel_Modified;
            _editorViewModel.FileAdded += _editorViewModel_FileAdded;
            _editorViewModel.FileRemoved += _editorViewModel_FileRemoved;
        }

        private void _validateAndGenerateScriptAction(CallFlowGraphViewModel graph_vm)
        {

            List<String> errors = new List<string>();

            // Validate hands back the errors; the script is written only when it reports no
            // errors, otherwise every error is shown on its own line.
            if(graph_vm.Validate(out errors))
            {
                _generateScriptAction(graph_vm.GetGraph());

                return;
            }

            StringBuilder messages = new StringBuilder();

            foreach(string error in errors)
            {
                messages.AppendLine(error);
            }

            MessageBox.Show(messages.ToString(), "Could not generate action because of graph errors", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// If the file already exists, will prompt user for confirmation to overwrite.
        /// </summary>
        /// <returns>false if the user declined to overwrite the file; otherwise true</returns>
        private bool _confirmToProceedAsRequired(string file_name, Project project)
        {
            if (File.Exists(file_name))
            {
                string message = string.Format("File '{0}' already exists. Would you like to overwrite?", Path.GetFileName(file_name));

                if (MessageBox.Show(message, "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // Overwrite removes both the file on disk and the item under the
                    // CallFlowGraphs project folder, so AddFromFile afterwards adds it once; Item
                    // throws if that folder or item is absent.
                    File.Delete(file_name);
                    project.ProjectItems.Item("CallFlowGraphs").ProjectItems.Item(Path.GetFileName(file_name)).Delete();
                    project.Save();
                }
                // user cancelled the code generation.
                else
                {
                    return false;
                }
            }

            return true;
        }

        private StringBuilder _generateCode(CallFlowGraph graph, string action_name, string action_dir)
        {
            int indentation = 0;
            ICallFlowScriptGenerator generator = new VisualStudio_CSharpScriptGenerator(graph);

            StringBuilder code = new StringBuilder();

            generator.AppendLine(indentation, "//-----------------------------------", code);
            generator.AppendLine(indentation, "// LANMEBEX VOICE - AUTOGENERATED", code);
            generator.AppendLine(indentation, "//-----------------------------------", code);
            generator.AppendLine(indentation, "", code);

            generator.GenerateImports(indentation, code);

            generator.AppendLine(indentation, "", code);
            generator.AppendLine(indentation, "using System;", code);
            generator.AppendLine(indentation, "", code);

            Project project = _getProject();

            // Without a project the namespace is just Script; with project Foo it is Foo.Script.
            string namespace_name = (project != null) ? project.Name + "." : "";
            namespace_name += "Script";

            generator.AppendLine(indentation, "namespace " + namespace_name, code);
            generator.AppendLine(indentation, "{", code);

            // Every indentation++ below is matched by a decrement before its closing brace, ending
            // back at 0; keep them paired when adding blocks.
            indentation++;
            generator.AppendLine(indentation, string.Format("public class {0}", action_name), code);
            generator.AppendLine(indentation, "{", code);
            indentation++;

            generator.AppendLine(indentation, string.Format("public static void {0}()", "Execute"), code);
            generator.AppendLine(indentation, "{", code);
            indentation++;

            // Generate the exception handler
            generator.AppendLine(indentation, "try", code);
            generator.AppendLine(indentation, "{", code);
            indentation++;

            // Generate the LoadRunner context declaration.
            generator.GenerateContextDeclaration(indentation, String.Format("{0}.brivevio", action_dir + @"/" + action_name), code);

            // Inner try/finally guarantees the context tear-down runs even when an action throws;
            // the outer catch only prints the error.
            generator.AppendLine(indentation, "try", code);
            generator.AppendLine(indentation, "{", code);
            indentation++;

            // Generate each LoadRunner action declaration.

            generator.GenerateActionDeclarations(indentation, code);

            generator.AppendLine(indentation, "", code);

            // Generate the action invocations based on the call flow graph.

            generator.GenerateActionInvocations(indentation, code);


            indentation--;
            generator.AppendLine(indentation, "}", code);
            generator.AppendLine(indentation, "finally", code);
            generator.AppendLine(indentation, "{", code);
            indentation++;

            generator.GenerateContextTearDown(indentation, code);
            indentation--;
            generator.AppendLine(indentation, "}", code);
            indentation--;
            generator.AppendLine(indentation, "}", code);


            generator.AppendLine(indentation, "catch( Exception error )", code);
            generator.AppendLine(indentation, "{", code);
            indentation++;
            generator.AppendLine(indentation, "Console.WriteLine( error.ToString() );", code);
            indentation--;
            generator.AppendLine(indentation, "}", code);
            generator.AppendLine(indentation, "Console.WriteLine( \"Hit ENTER to continue...\" );", code);
            generator.AppendLine(indentation, "Console.ReadLine();", code);
            indentation--;
            generator.AppendLine(indentation, "}", code);
            indentation--;
            generator.AppendLine(indentation, "}", code);
            indentation--;
            generator.AppendLine(indentation, "}", code);

            return code;
        }

        /// <summary>
        /// Generates the script action by neatly arranging all user
        /// defined LoadRunner actions in the call flow graph.
        /// </summary>
        /// <param name="graph">
        /// The call flow graph.
        /// </param>
        private void _generateScriptAction(CallFlowGraph graph)
        {
            // The class and .cs file are named after the graph file, so the file name must be a
            // valid C# identifier.
            string action_name = Path.GetFileNameWithoutExtension(_fileName);
            try
            {
                Project project = _getProject();

                string path = Path.GetDirectoryName(project.FullName);
                string target_dir = "CallFlowGraphs";
                string action_file = Path.Combine(path, target_dir, action_name + ".cs");

                if (!_confirmToProceedAsRequired(action_file, project))
                {
                    return;
                }

                StringBuilder action_code = _generateCode(graph, action_name, target_dir);


                // Generate the script action for the user.
                using (StreamWriter writer = new StreamWriter(action_file))
                {
                    writer.Write(action_code);

                    writer.Flush();
                }
                project.ProjectItems.AddFromFile(action_file);
                project.Save();
            }

            // Let the user know if errors occurred...
            catch (Exception exc)
            {
                MessageBox.Show("Could not generate action due to the following erorr: " + exc.Message);
            }
        }

        private static void _addFolderToProject(Project project, string dir_name, string dir_path)
        {
            
            // A missing folder is created through the project; an existing one on disk is added
            // with its contents instead.
            if (!Directory.Exists(dir_path))
            {
                try
                {
                    // Creates the folder in the project
                    project.ProjectItems.AddFolder(dir_name, EnvDTE.Constants.vsProjectItemKindPhysicalFolder);
                }
                catch (Exception)
                {
                    MessageBox.Show("Directory CallFlowGraphs already exists in the project!", "", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            else
            {
                try
                {
                    project.ProjectItems.AddFromDirectory(dir_path);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        #region Events

        private void _editorViewModel_FileRemoved(object sender, RefEventArgs<string> e)
        {
            System.Windows.Forms.MessageBox.Show(e.Reference);
        }

            private void _editorViewModel_FileAdded(object sender, RefEventArgs<string> e)
        {
            // Blank references are ignored; the file is expected to already exist in
            // CallFlowReferences under the project directory.
            if (!String.IsNullOrWhiteSpace(e.Reference))
            {
                try
                {
                    Project project = _getProject();
                    string references_dir = Path.Combine(Path.GetDirectoryName(project.FullName), "CallFlowReferences");
                    _addFolderToProject(project, "CallFlowReferences", references_dir);
                    project.ProjectItems.AddFromFile(Path.Combine(references_dir, e.Reference));
                }

                catch (Exception exc)
                {
                    MessageBox.Show("Could not generate action due to the following erorr: " + exc.Message);
                }
            }
        }

        #endregion

        // ------------------------------------------------------------------------------------------
        //   CallFlowFramework
        // ------------------------------------------------------------------------------------------
        #region SaveFile / NotifyDocChanged / _getResourceString

        /// <summary>
        /// A failed write throws on to Save, which reports it and leaves the document dirty.
        /// </summary>
        private void SaveFile(string file_name)
        {
            if (!File.Exists(file_name))
            {
                // The file is created empty first so Save to a new path has a target; the XML
                // save then replaces its contents.
                using (File.Create(file_name))
                {
                }
            }

            CallFlowGraph graph = _editorViewModel.GetGraph();

            XElement xml = graph.Serialize();
            xml.Save(file_name);
        }
        void _editorViewModel_Modified(object sender, EventArgs e)
        {
            if (_isDirty == false)
                _isDirty = true;
        }

        /// <summary>
        /// This function notifies the Running Document Table (RDT) that a document's
        /// attributes have changed (in this case, the 'dirty' state of a document).
        /// This will cause save/don't save dialogs to appear for this document when the
        /// environment is closed.
        /// </summary>
        void NotifyDocChanged()
        {
            // Do nothing if no filename
            if (_fileName.Length == 0)
                return;

            // Get the IVsRunningDocumentTable service
            IVsRunningDocumentTable pRDT = GetService(
                typeof(SVsRunningDocumentTable)) as IVsRunningDocumentTable;

            // Get the DocCookie for the RDT entry for this file.
            uint uint32_DocCookie;
            IVsHierarchy pHier_Dummy;
            uint uint32_ItemID;
            IntPtr pUnkData_Dummy;

            int hr = pRDT.FindAndLockDocument(
                (uint)_VSRDTFLAGS.RDT_ReadLock,          // Take a read lock to get the cookie
                _fileName,                               // Document we're looking for in moniker form
                out pHier_Dummy,             // We don't really care...
                out uint32_ItemID,                    // We don't really care...
                out pUnkData_Dummy,           // We don't really care...
                out uint32_DocCookie                     // This is what we want
            );

            ErrorHandler.ThrowOnFailure(hr);

            // Finally notify the document changed
            hr = pRDT.NotifyDocumentChanged(
                uint32_DocCookie,
                (uint)__VSRDTATTRIB.RDTA_DocDataReloaded);

            // Unlock the document in the running document table
            pRDT.UnlockDocument((int)_VSRDTFLAGS.RDT_ReadLock, uint32_DocCookie);

            ErrorHandler.ThrowOnFailure(hr);
        }

        private string _getResourceString(string resourceName)
        {
            string resourceValue;
            IVsResourceManager resourceManager = (IVsResourceManager)GetService(typeof(SVsResourceManager));
            if (resourceManager == null)
            {
                throw new InvalidOperationException(
                    "Could not get SVsResourceManager service. Make sure the package is Sited before calling this method");
            }

            Guid packageGuid = _package.GetType().GUID;
            int hr = resourceManager.LoadResourceString(ref packageGuid, -1, resourceName, out resourceValue);
            
            ErrorHandler.ThrowOnFailure(hr);
            return resourceValue;
        }


        private void _onFileChangeEvent(object sender, EventArgs e)
        {
            // Disabled before the dialog so the one-second tick does not fire again while the
            // question is open.
            _fileChangeTimer.Enabled = false;

            // Ask the user if they want to reload the file
            string title = "File has been changed outside the environment. Reload the new file?";

            IVsUIShell uiShell = (IVsUIShell)GetService(typeof(SVsUIShell));
            int result = 0;
            Guid clsid = Guid.Empty;
            if (uiShell != null)
            {
                ErrorHandler.ThrowOnFailure(uiShell.ShowMessageBox(0, ref clsid,
                    _fileName, title, null, 0, OLEMSGBUTTON.OLEMSGBUTTON_YESNOCANCEL, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST,
                    OLEMSGICON.OLEMSGICON_QUERY, 0, out result));
            }
            // Reload it if yes
            if (result == (int)DialogResult.Yes)
            {
                ErrorHandler.ThrowOnFailure(ReloadDocData(0));
            }

            // Cleared last, so changes reported while the dialog was open do not start a second
            // timer.
            _fileChangedTimerSet = false;
        }


        #endregion

        #region Implementation Methods

        protected int OnIsDirty(out int pfIsDirty)
        {
            pfIsDirty = _isDirty ? 1 : 0;
            return VSConstants.S_OK;
        }

        #endregion
        #endregion

        #region IPersist Members

        public int GetClassID(out Guid pClassID)
        {
            pClassID = Guid.Empty;
            return VSConstants.E_NOTIMPL;
        }

        #endregion

        #region IPersistFileFormat Members

        public int GetCurFile(out string ppszFilename, out uint pnFormatIndex)
        {
            pnFormatIndex = _fileFormat;
            Debug.Assert(pnFormatIndex == _fileFormat, "File format index error");
            ppszFilename = _fileName;
            return VSConstants.S_OK;
        }

        public int GetFormatList(out string ppszFormatList)
        {
            // Set up the list of formats
            ppszFormatList = string.Format(CultureInfo.CurrentCulture, "Editor Files (*{0}){1}*{0}{1}{1}", _fileExtension, "\n");

            return VSConstants.S_OK;
        }

        public int InitNew(uint nFormatIndex)
        {
            Debug.Assert(nFormatIndex == _fileFormat, "File format index error");
            if (nFormatIndex != _fileFormat)
                throw new ArgumentException("InitNew");

            _isDirty = false;
            return VSConstants.S_OK;
        }

        public int IsDirty(out int pfIsDirty)
        {
            return OnIsDirty(out pfIsDirty);
        }

        public int Load(string pszFilename, uint grfMode, int fReadOnly)
        {
            // Validate inputs
            if (pszFilename == null)
                return VSConstants.E_INVALIDARG;

            // Set WaitCursor
            IVsUIShell uiShell = GetService(typeof(SVsUIShell)) as IVsUIShell;
            if (uiShell != null)
                uiShell.SetWaitCursor();

            // The graph is read from _fileName, not pszFilename, so both must name the same file.
            _loadGraph();

            // Load resets dirty state and re-registers for changes; set-up is skipped when a
            // cookie already exists, so reloads do not stack registrations.
            _isDirty = false;
            _setFileChangeNotification(pszFilename, true);

            // Notify the Shell we've changed the data
            _notifyDocChanged();

            return VSConstants.S_OK;
        }

        public int Save(string file_name, int f_remember, uint format_index)
        {
            int hr = VSConstants.S_OK;
            bool suspendEvents = false;
            // Held true for the whole save so SaveCompleted answers S_FALSE until the finally
            // block runs.
            _noScribbleMode = true;
            // A null name saves to the current file.
            if (file_name == null)
            {
                file_name = _fileName;
            }
            try
            {
                // If the save is an explicit save of all dirty docs '(SaveAs will have null here)' then we must suspend until we are done.
                if (file_name == null || file_name == _fileName)
                {
                    _suspendFileChangeNotification(file_name, 1);
                    suspendEvents = true;
                }

                // Do the actual Save
                SaveFile(file_name);

                // If remember flag is set, update the current filename
                _isDirty = false;
                // Only on Save As with remember set does the watch move to the new name before
                // _fileName changes.
                if (f_remember != 0 && !_fileName.Equals(file_name))
                {
                    _setFileChangeNotification(_fileName, false);
                    _setFileChangeNotification(file_name, true);
                    _fileName = file_name;
                }
            }
            catch (Exception e)
            {

                MessageBox.Show("Save failed. \r\n" + e.ToString());               
                hr = VSConstants.E_FAIL;
            }
            finally
            {
                // if suspended then resume
                if (suspendEvents)
                    _suspendFileChangeNotification(file_name, 0);

                // set not in scribble mode 
                _noScribbleMode = false;
            }

            return hr;
        }

        public int SaveCompleted(string pszFilename)
        {
            if (!_noScribbleMode)
                return VSConstants.S_OK;
            else
                return VSConstants.S_FALSE; // We are still in scribble mode...
        }

        #endregion

        #region Close

        public int Close()
        {
            // Clean-up state associated with this pane...
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsPersistDocData Members
        public int GetGuidEditorType(out Guid pClassID)
        {
            pClassID = Guid.Empty;
            return VSConstants.S_OK;
        }

        public int IsDocDataDirty(out int pfDirty)
        {
            return OnIsDirty(out pfDirty);
        }

        public int IsDocDataReloadable(out int pfReloadable)
        {
            pfReloadable = 1; //Enable document reload
            return VSConstants.S_OK;
        }

        public int LoadDocData(string pszMkDocument)
        {
            return ((IPersistFileFormat)this).Load(pszMkDocument, 0, 0);
        }

        public int OnRegisterDocData(uint docCookie, IVsHierarchy pHierNew, uint itemidNew)
        {
            return VSConstants.S_OK;
        }

        public int ReloadDocData(uint grfFlags)
        {
            return ((IPersistFileFormat)this).Load(_fileName, grfFlags, 0);
        }

        public int RenameDocData(uint grfAttribs, IVsHierarchy pHierNew, uint itemidNew, string pszMkDocumentNew)
        {
            return VSConstants.S_OK;
        }

        public int SaveDocData(VSSAVEFLAGS dwSave, out string pbstrMkDocumentNew, out int pfSaveCanceled)
        {
            // Init out params
            pbstrMkDocumentNew = null;
            pfSaveCanceled = 0;

            int hr;

            // Get service for saving
            IVsUIShell shell = GetService(typeof(IVsUIShell)) as IVsUIShell;
            switch (dwSave)
            {
                case VSSAVEFLAGS.VSSAVE_Save:
                case VSSAVEFLAGS.VSSAVE_SaveCopyAs:
                    // Check VSQueryEditSave to use.
                    IVsQueryEditQuerySave2 queryEditQuerySave = GetService(typeof(SVsQueryEditQuerySave)) as IVsQueryEditQuerySave2;

                    // Call QueryEditQuerySave
                    uint result = 0;
                    hr = queryEditQuerySave.QuerySaveFile(
                        _fileName, // filename
                        0,           // flags
                        null,        // file attributes
                        out result   // result
                    );
                    if (ErrorHandler.Failed(hr))
                        return hr;

                    // Process according to result from QuerySave
                    switch ((tagVSQuerySaveResult)result)
                    {
                        case tagVSQuerySaveResult.QSR_NoSave_Continue:
                            // Don't save the file, but carry on
                            break;
                        case tagVSQuerySaveResult.QSR_NoSave_Cancel:
                            // Note that this is also returned if the user clicks NO, not
                            // just cancel. This is because the query edit and save dialog
                            // buttons are Yes | Yes to All | No | Cancel instead of the
                            // standard Yes|No|Cancel.
                            // Don't save the file
                            pfSaveCanceled = ~0;
                            break;
                        case tagVSQuerySaveResult.QSR_SaveOK:
                            // Call back to the editor factory to do an actual save
                            hr = shell.SaveDocDataToFile(dwSave, this, _fileName, out pbstrMkDocumentNew,
                                out pfSaveCanceled);
                            if (ErrorHandler.Failed(hr))
                                return hr;
                            break;
                        case tagVSQuerySaveResult.QSR_ForceSaveAs:
                            // Perform Save As
                            hr = shell.SaveDocDataToFile(VSSAVEFLAGS.VSSAVE_SaveAs, this, _fileName,
                                out pbstrMkDocumentNew, out pfSaveCanceled);
                            if (ErrorHandler.Failed(hr))
                                return hr;
                            break;
                        default:
                            throw new COMException("Save result error.");
                    }

                    break;
                case VSSAVEFLAGS.VSSAVE_SaveAs:
                case VSSAVEFLAGS.VSSAVE_SilentSave:
                    // Make sure the file name as the right extension
                    if (0 != String.Compare(_fileExtension, Path.GetExtension(_fileName), true, CultureInfo.CurrentCulture))
                    {
                        _fileName += _fileExtension;
                    }
                    // Call back to the editor factory to do the save
                    hr = shell.SaveDocDataToFile(dwSave, this, _fileName, out pbstrMkDocumentNew, out pfSaveCanceled);
                    if (ErrorHandler.Failed(hr))
                        return hr;
                    break;
                default:
                    throw new ArgumentException("Save doc data error.");
            }
            return VSConstants.S_OK;
        }

        public int SetUntitledDocPath(string pszDocDataPath)
        {
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsFileChangeEvents Members

        public int DirectoryChanged(string pszDirectory)
        {
            return VSConstants.S_OK;
        }

        public int FilesChanged(uint cChanges, string[] rgpszFile, uint[] rggrfChange)
        {
            // Validate inputs
            if (cChanges == 0 || rgpszFile == null || rggrfChange == null)
                return VSConstants.E_INVALIDARG;

            // Only take action if there is a real change in file time or size
            for (uint i = 0; i < cChanges; ++i)
            {
                // Names match case-insensitively, as Windows paths do; changes to other files in
                // the batch are ignored.
                if (!string.IsNullOrEmpty(rgpszFile[i]) && string.Compare(rgpszFile[i], _fileName, true, CultureInfo.CurrentCulture) == 0)
                {
                    if ((rggrfChange[i] & (uint)(_VSFILECHANGEFLAGS.VSFILECHG_Time | _VSFILECHANGEFLAGS.VSFILECHG_Size)) != 0)
                    {
                        if (_fileChangedTimerSet == false)
                        {
                            // The flag stops a burst of change events from creating more than one
                            // timer; the prompt appears one second after the first.
                            _fileChangeTimer = new Timer();
                            _fileChangedTimerSet = true;
                            _fileChangeTimer.Interval = 1000;
                            _fileChangeTimer.Tick += _onFileChangeEvent;
                            _fileChangeTimer.Enabled = true;
                        }
                    }
                }
            }
            return VSConstants.S_OK;
        }
        #endregion
    }
}
