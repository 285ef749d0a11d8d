using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell;
using System.Collections.Generic;
using Microsoft.VisualBasic;
using System.Windows;
using System.Threading;

namespace MideZa.VelteRel
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the AsyncPackage class that provides the implementation of the 
    /// IVsPackage interface, loads in the background and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell. These attributes tell the pkgdef creation
    /// utility what data to put into .pkgdef file.
    /// </para>
    /// <para>
    /// To get loaded into VS, the package must be referred by &lt;Asset Type="Microsoft.VisualStudio.VsPackage" ...&gt; in .vsixmanifest file.
    /// </para>
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    // This attribute is needed to let the shell know that this package exposes some menus.
    [ProvideMenuResource("Menus.ctmenu", 1)]
    // This attribute is used to register the informations needed to show the this package
    // in the Help/About dialog of Visual Studio.
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [ProvideKeyBindingTable("8141b5ca-9128-46ab-b707-ee31a4b53b21", 102)]
    [ProvideEditorExtension(typeof(EditorFactory), ".brivevio", 50, ProjectGuid = "{A2FE74E1-B743-11d0-AE1A-00A0C90FFFC3}", TemplateDir = "Templates", NameResourceID = 105, DefaultName = "LanmeBex Voice VS AddIn")]
    // VS 11 VSPackage.resx didn't work and the following was necessary to register the editor for the brivevio file type.
    [ProvideEditorLogicalView(typeof(EditorFactory), "{7651A703-06E5-11D1-8EBD-00A0C90F26EA}")]
    //Code view
    [ProvideEditorLogicalView(typeof(EditorFactory), "{7651A702-06E5-11D1-8EBD-00A0C90F26EA}")]
    //Designer view
    [Guid("5869f0e1-1f49-47a3-a71e-00751b352f8e")]
    [ProvideBindingPath]
    [ProvideAutoLoad("{F1536EF8-92EC-443C-9ED7-FDADF150DA82}", PackageAutoLoadFlags.BackgroundLoad)]
    public sealed class VelteRelPackage : AsyncPackage
    {
        public VelteRelPackage()
        {
        }

        /// <summary>
        /// Checks each project's CallFlowFramework reference against this package's install folder
        /// and offers to repair it. Any exception ends the whole scan silently, so projects after a
        /// failing one are left unchecked.
        /// </summary>
        void _solutionOpened()
        {
            try
            {
                var dte = (EnvDTE.DTE)GetService(typeof(EnvDTE.DTE));
                if (dte == null)
                {
                    throw new Exception("Can't get DTE");
                }
                var solution = dte.Solution;
                if (solution != null)
                {
                    var plugin_path = System.IO.Path.GetDirectoryName(this.GetType().Assembly.Location);
                    // DTE collections are 1-based, so the index runs from 1 to Count inclusive.
                    for (int p = 1; p <= solution.Projects.Count; ++p)
                    {
                        var project = solution.Projects.Item(p);
                        var vs_project = project.Object as VSLangProj.VSProject;
                        if (vs_project != null)
                        {
                            var cflowfw = vs_project.References.Find("CallFlowFramework");
                            string cflowfw_path = cflowfw != null ? cflowfw.Path : "";
                            // Projects without the reference are skipped. An empty path
                            // (unresolved reference) counts as stale. Folders are compared
                            // case-insensitively, so C:\Ext and c:\ext match.
                            if (cflowfw != null && (cflowfw_path == "" || System.IO.Path.GetDirectoryName(cflowfw.Path).ToUpperInvariant() != plugin_path.ToUpperInvariant()))
                            {
                                var res = System.Windows.MessageBox.Show(String.Format("Project {0} has invalid refernce to BRIVEVIO plugin. Repair?", project.Name), "LanmeBex Voice plugin", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
                                if (res == System.Windows.MessageBoxResult.Yes)
                                {
                                    // Replaces any existing post-build event entirely. This must
                                    // stay identical to the command set when a graph is added.
                                    // "start" runs xcopy in a separate window, so the build does
                                    // not wait for it.
                                    project.Properties.Item("PostBuildEvent").Value =
                                                                   "copy \"" + plugin_path + "\\libfftw3*.dll\" .\\\r\n" +
                                                                   "start xcopy /Y \"$(ProjectDir)\\CallFlowReferences\\*.*\" .\\";
                                    // Both references are re-pointed at the install folder, not
                                    // just the one that was checked.
                                    UpdateReference(vs_project, plugin_path, @"CallFlowFramework.dll");
                                    UpdateReference(vs_project, plugin_path, @"NAudio.dll");
                                    vs_project.Project.Save("");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Swaps a reference for the copy in plugin_path. The lookup uses the name without
        /// extension, e.g. "NAudio.dll" is found as "NAudio". The old reference is removed before
        /// Add, so if Add throws, the project is left without either one.
        /// </summary>
        private static void UpdateReference(VSLangProj.VSProject vs_project, string plugin_path, string ref_name)
        {
            var old_ref = vs_project.References.Find(System.IO.Path.GetFileNameWithoutExtension(ref_name));
            if (old_ref != null)
            {
                old_ref.Remove();
            }
            vs_project.References.Add(System.IO.Path.Combine(plugin_path, ref_name));
        }
        #region Overriden Package Implementation
        #region Package Members

        /// <summary>
        /// Called by the shell once the package is sited, in the background: on the main thread it
        /// registers the .brivevio editor factory, adds the menu command declared in VelteRel.vsct
        /// and checks the projects of every solution that opens.
        /// </summary>
        protected override async System.Threading.Tasks.Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            await base.InitializeAsync(cancellationToken, progress);
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

            RegisterEditorFactory(new EditorFactory(this));

            OleMenuCommandService mcs = await GetServiceAsync(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (null != mcs)
            {
                CommandID menuCommandID = new CommandID(GuidList.guidVelteRelCmdSet, (int)PkgCmdIDList.cmdidAddCallFlowGraph);
                MenuCommand menuItem = new MenuCommand(_menuItemCallback, menuCommandID);
                mcs.AddCommand(menuItem);
            }

            // Kept in a field: the handler is dropped once the events object is collected.
            _solutionEvents = ((EnvDTE.DTE)await GetServiceAsync(typeof(EnvDTE.DTE))).Events.SolutionEvents;
            _solutionEvents.Opened += _solutionOpened;

            // The package auto-loads when a solution exists, so that solution is already open.
            _solutionOpened();
        }

        private EnvDTE.SolutionEvents _solutionEvents;

        /// <summary>
        /// Returns the selected project, or the project containing the selected item. Returns null
        /// when nothing usable is selected or any step fails. For a multi-selection only the
        /// hierarchy and item id are used.
        /// </summary>
        internal static EnvDTE.Project GetProject()
        {
            IntPtr hierarchyPtr = IntPtr.Zero, selectionContainerPtr = IntPtr.Zero;
            Object selectedObject = null;
            uint itemid;
            IVsMultiItemSelect mis;

            try
            {
                var monitorSelection = (IVsMonitorSelection)Package.GetGlobalService(typeof(SVsShellMonitorSelection));
                monitorSelection.GetCurrentSelection(out hierarchyPtr, out itemid, out mis, out selectionContainerPtr);

                var selectedHierarchy = Marshal.GetTypedObjectForIUnknown(hierarchyPtr, typeof(IVsHierarchy)) as IVsHierarchy;
                if (selectedHierarchy != null)
                {
                    ErrorHandler.ThrowOnFailure(selectedHierarchy.GetProperty(itemid, (int)__VSHPROPID.VSHPROPID_ExtObject, out selectedObject));
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // GetCurrentSelection hands out referenced pointers, and the caller must release
                // them on every path. The runtime wrapper keeps its own reference.
                if (hierarchyPtr != IntPtr.Zero)
                {
                    Marshal.Release(hierarchyPtr);
                }
                if (selectionContainerPtr != IntPtr.Zero)
                {
                    Marshal.Release(selectionContainerPtr);
                }
            }

            EnvDTE.Project selectedProject = null;
            if (selectedObject is EnvDTE.Project)
            {
                selectedProject = selectedObject as EnvDTE.Project;
            }
            else if (selectedObject is EnvDTE.ProjectItem)
            {
                var item = selectedObject as EnvDTE.ProjectItem;
                if (item.ContainingProject != null)
                {
                    selectedProject = item.ContainingProject;
                }
            }

            return selectedProject;
        }
        /// <summary>
        /// This function is the callback used to execute a command when the a menu item is clicked.
        /// </summary>
        private void _menuItemCallback(object sender, EventArgs e)
        {
            var project = GetProject();

            // The GUID is the C# project type, so only C# projects get graph files.
            if (project == null || project.Kind != "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}")
            {
                System.Windows.MessageBox.Show("Error getting current project or unsupported project type");
                return;
            }

            var cc_graph_dir_name = "CallFlowGraphs";
            var project_dir = System.IO.Path.GetDirectoryName(project.FullName);
            var cc_graph_dir_path = System.IO.Path.Combine(project_dir, cc_graph_dir_name);
            var cc_graph_filename = string.Empty;

            // Proposes the first free name, starting at 1. For example, with CallFlowGraph1.brivevio
            // and CallFlowGraph2.brivevio present it offers CallFlowGraph3.brivevio. The int.MaxValue bound
            // keeps the counter from overflowing.
            var index = 0;
            do
            {
                ++index;
                cc_graph_filename = string.Format("CallFlowGraph{0}.brivevio", index);
            }
            while(index<int.MaxValue && System.IO.File.Exists(System.IO.Path.Combine(cc_graph_dir_path, cc_graph_filename)));

            // InputBox returns an empty string on Cancel, which ends the command. The typed name
            // is used as given, and .brivevio is not appended.
            cc_graph_filename = Microsoft.VisualBasic.Interaction.InputBox("New LanmeBex Call Flow Graph will be added to the script. Please specify the new graph name:", "Enter Graph Name", cc_graph_filename);
            if (String.IsNullOrWhiteSpace(cc_graph_filename))
            {
                return;
            }

            // The folder must be in the project before the file is added, because the item is
            // later looked up under this folder.
            _addFolderToProject(project, cc_graph_dir_name, cc_graph_dir_path);

            try
            {
                var file_path = System.IO.Path.Combine(cc_graph_dir_path, cc_graph_filename);
                // No is the default button, so pressing Enter keeps the existing file.
                if (System.IO.File.Exists(file_path) && System.Windows.MessageBox.Show(String.Format("File {0} exists. Overwrite?", file_path), "",
                            MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                {
                    return;
                }
                // Create file
                using (System.IO.File.Create(file_path))
                { }

                // Add file to project
                project.ProjectItems.AddFromFile(file_path);
                // set property to copy the graph file into the output directory
                var file = project.ProjectItems.Item(cc_graph_dir_name).ProjectItems.Item(cc_graph_filename);
                // 1 means copy always (0 is never, 2 is copy if newer).
                file.Properties.Item("CopyToOutputDirectory").Value = 1;

                var plugin_path = System.IO.Path.GetDirectoryName(this.GetType().Assembly.Location);
                project.Properties.Item("PostBuildEvent").Value =
                               "copy \"" + plugin_path + "\\libfftw3*.dll\" .\\\r\n" +
                               "start xcopy /Y \"$(ProjectDir)\\CallFlowReferences\\*.*\" .\\";
                // add framework references
                var vs_project = project.Object as VSLangProj.VSProject;
                // Reference failures, such as one already present, are ignored so the project is
                // still saved.
                try
                {
                    vs_project.References.Add(System.IO.Path.Combine(plugin_path, @"CallFlowFramework.dll"));
                    vs_project.References.Add(System.IO.Path.Combine(plugin_path, @"NAudio.dll"));
                }
                catch (Exception)
                {
                }
                vs_project.Project.Save("");

            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// A folder missing on disk is created through the project. A failure there is reported as
        /// the folder already being in the project. An existing folder is included together with
        /// its current contents.
        /// </summary>
        private static void _addFolderToProject(EnvDTE.Project project, string dir_name, string dir_path)
        {
            if (!System.IO.Directory.Exists(dir_path))
            {
                try
                {
                    // Kind GUID for a physical folder.
                    project.ProjectItems.AddFolder(dir_name, "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}");
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("Directory CallFlowGraphs already exists in the project!",
                        "", MessageBoxButton.OK, MessageBoxImage.Warning);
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
        #endregion
    }

    [ComImport]
    [Guid("55ED27C1-4CE7-11D2-890F-0060083196C6")]
    [ComConversionLoss]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IVsMacros
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetMacroCommands([Out] IntPtr ppsaMacroCanonicalNames);
    }

    public enum LastMacro
    {
        None,
        Text,
        DownArrowLine,
        DownArrowLineSelection,
        DownArrowPara,
        DownArrowParaSelection,
        UpArrowLine,
        UpArrowLineSelection,
        UpArrowPara,
        UpArrowParaSelection,
        LeftArrowChar,
        LeftArrowCharSelection,
        LeftArrowWord,
        LeftArrowWordSelection,
        RightArrowChar,
        RightArrowCharSelection,
        RightArrowWord,
        RightArrowWordSelection,
        DeleteChar,
        DeleteWord,
        BackspaceChar,
        BackspaceWord,
    }

    /// <summary>
    /// Field order and Pack = 4 define the native layout, so fields must not be reordered or
    /// resized.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [ComConversionLoss]
    internal struct _VSPROPSHEETPAGE
    {
        public uint dwSize;
        public uint dwFlags;
        [ComAliasName("vbapkg.ULONG_PTR")]
        public uint hInstance;
        public ushort wTemplateId;
        public uint dwTemplateSize;
        [ComConversionLoss]
        public IntPtr pTemplate;
        [ComAliasName("vbapkg.ULONG_PTR")]
        public uint pfnDlgProc;
        [ComAliasName("vbapkg.LONG_PTR")]
        public int lParam;
        [ComAliasName("vbapkg.ULONG_PTR")]
        public uint pfnCallback;
        [ComConversionLoss]
        public IntPtr pcRefParent;
        public uint dwReserved;
        [ComAliasName("vbapkg.wireHWND")]
        [ComConversionLoss]
        public IntPtr hwndDlg;
    }
    [SuppressMessage("Microsoft.Design", "CA1027:MarkEnumsWithFlags")]
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
    public enum MoveScope
    {
        /// <summary>
        /// Values are explicit and not in order (Word is 2). Keep them when reordering members.
        /// </summary>
        Character = 1,
        Word,
        Line = 5,
        Paragraph = 4,
    }

    internal enum _VSRECORDMODE
    {
        VSRECORDMODE_ABSOLUTE = 1,
        VSRECORDMODE_RELATIVE,
    }
}
