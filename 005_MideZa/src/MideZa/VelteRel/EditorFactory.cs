using System;
using System.Runtime.InteropServices;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using IOleServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace MideZa.VelteRel
{
    /// <summary>
    /// Factory for the .brivevio editor. The shell asks it for one WpfEditorPane per opened graph
    /// file; the pane is both the view and the document data.
    /// </summary>
    [Guid(GuidList.guidVelteRelEditorFactoryString)]
    public sealed class EditorFactory : IVsEditorFactory
    {
        private VelteRelPackage _editorPackage;

        private ServiceProvider _vsServiceProvider;

        public EditorFactory(VelteRelPackage package)
        {
            _editorPackage = package;
        }

        #region IVsEditorFactory Members

        public int SetSite(IOleServiceProvider psp)
        {
            _vsServiceProvider = new ServiceProvider(psp);
            return VSConstants.S_OK;
        }

        public int Close()
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The primary view and the two logical views registered on the package (text view and
        /// designer) all open the same pane.
        /// </summary>
        public int MapLogicalView(ref Guid rguidLogicalView, out string pbstrPhysicalView)
        {
            pbstrPhysicalView = null;

            if (VSConstants.LOGVIEWID_Primary == rguidLogicalView ||
                VSConstants.LOGVIEWID_TextView == rguidLogicalView ||
                VSConstants.LOGVIEWID_Designer == rguidLogicalView)
            {
                return VSConstants.S_OK;
            }

            return VSConstants.E_NOTIMPL;
        }

        public int CreateEditorInstance(uint grfCreateDoc, string pszMkDocument, string pszPhysicalView, IVsHierarchy pvHier, uint itemid,
            IntPtr punkDocDataExisting, out IntPtr ppunkDocView, out IntPtr ppunkDocData, out string pbstrEditorCaption,
            out Guid pguidCmdUI, out int pgrfCDW)
        {
            ppunkDocView = IntPtr.Zero;
            ppunkDocData = IntPtr.Zero;
            pbstrEditorCaption = String.Empty;
            pguidCmdUI = GuidList.guidVelteRelEditorFactory;
            pgrfCDW = 0;

            // The pane is its own document data, so it cannot take over data another editor
            // already holds for this file.
            if (punkDocDataExisting != IntPtr.Zero)
            {
                return VSConstants.VS_E_INCOMPATIBLEDOCDATA;
            }

            // The project the file was opened from; the pane falls back to the active project
            // when there is none.
            object project_object = null;
            if (pvHier != null)
            {
                pvHier.GetProperty(VSConstants.VSITEMID_ROOT, (int)__VSHPROPID.VSHPROPID_ExtObject, out project_object);
            }

            WpfEditorPane editor = new WpfEditorPane(_editorPackage, pszMkDocument, project_object as EnvDTE.Project);
            ppunkDocView = Marshal.GetIUnknownForObject(editor);
            ppunkDocData = Marshal.GetIUnknownForObject(editor);

            return VSConstants.S_OK;
        }

        #endregion
    }
}
