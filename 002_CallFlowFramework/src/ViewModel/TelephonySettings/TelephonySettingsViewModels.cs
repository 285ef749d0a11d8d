/*
 * Holds editable copies of a graph's telephony settings, with one class each for SIP provisioning,
 * SIP and Skinny. Each constructor copies values from a CallFlowGraph into private fields. Each
 * property setter stores the new value and raises Modified. The classes in this file never write
 * back to the graph, so whoever listens to Modified must apply the changes.
 */
using BuildingBlocksForThreadedDesigns.Extensions;
using CallFlowFramework.TelephonyConfigurations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallFlowFramework.ViewModel.TelephonySettings
{
    /// <summary>
    /// ProvisioningId is held as text, so the graph's value is converted with ToString at load
    /// time.
    /// </summary>
    internal class SipProvisioningSettingsViewModel
    {
        private String _provisioningId;
        private String _lineId;

        public String ProvisioningId
        {
            get { return _provisioningId; }
            set {
                _provisioningId = value;
                // Modified is raised on every assignment, even when the new value equals the old
                // one.
                Modified.Raise(this);
            }
        }

        public String LineId
        {
            get { return _lineId; }
            set {
                _lineId = value;
                Modified.Raise(this);
            }
        }

        public event EventHandler Modified;

        /// <summary>
        /// The constructor assigns the fields directly instead of using the setters, so loading
        /// raises no Modified event.
        /// </summary>
        public SipProvisioningSettingsViewModel(CallFlowGraph graph)
        {
            _provisioningId = graph.ProvisioningId.ToString();
            _lineId = graph.ProvisioningLineId;
        }
    }

    /// <summary>
    /// Holds editable SIP settings. The STUN host and the UseStun flag are kept as separate values.
    /// </summary>
    class SipSettingsViewModel
    {
        private String _lineId;
        private String _username;
        private String _password;
        private String _proxy;
        private String _domain;
        private String _stun;
        private Boolean _useStun;

        public String LineId
        {
            get { return _lineId; }
            set {
                _lineId = value;
                Modified.Raise(this);
            }
        }

        public String UserName
        {
            get { return _username; }
            set
            {
                _username = value;
                Modified.Raise(this);
            }
        }

        public String Domain
        {
            get { return _domain; }
            set
            {
                _domain = value;
                Modified.Raise(this);
            }
        }

        public String Proxy
        {
            get { return _proxy; }
            set
            {
                _proxy = value;
                Modified.Raise(this);
            }
        }

        public String Password
        {
            get { return _password; }
            set
            {
                _password = value;
                Modified.Raise(this);
            }
        }

        public String Stun
        {
            get { return _stun; }
            set
            {
                _stun = value;
                Modified.Raise(this);
            }
        }

        public Boolean UseStun
        {
            get { return _useStun; }
            set
            {
                _useStun = value;
                Modified.Raise(this);
            }
        }

        public event EventHandler Modified;

        /// <summary>
        /// Fields are filled directly from the graph, so nothing is raised while the object is
        /// built.
        /// </summary>
        public SipSettingsViewModel(CallFlowGraph graph)
        {
            _lineId = graph.LineId;
            _password = graph.Password;
            _username = graph.AuthUsername;
            _domain = graph.Domain;
            _proxy = graph.Proxy;
            _stun = graph.StunHost;
            _useStun = graph.UseStun;
        }
    }

    /// <summary>
    /// Holds editable Skinny settings. The device type is kept as its display name and not as the
    /// graph's stored value.
    /// </summary>
    class SkinnySettingsViewModel
    {
        private String _deviceId;
        private String _deviceTypeName;
        private String _uccmAddress;
        private Int32 _port;

        public String DeviceId
        {
            get { return _deviceId; }
            set {
                _deviceId = value;
                Modified.Raise(this);
            }
        }

        /// <summary>
        /// Builds a new list from the keys of the static name map on every read.
        /// </summary>
        public List<String> DeviceTypeNames
        {
            get
            {
                return CallFlowGraph.SkinnyDeviceTypeNames.Keys.ToList();
            }
        }

        public String DeviceTypeName
        {
            get { return _deviceTypeName; }
            set
            {
                _deviceTypeName = value;
                Modified.Raise(this);
            }
        }

        public String UccmAddress
        {
            get { return _uccmAddress; }
            set
            {
                _uccmAddress = value;
                Modified.Raise(this);
            }
        }

        public Int32 UccmPort
        {
            get { return _port; }
            set
            {
                _port = value;
                Modified.Raise(this);
            }
        }

        public IntEditorViewModel PortEditorViewModel { get; private set; }

        public event EventHandler Modified;

        public SkinnySettingsViewModel(CallFlowGraph graph)
        {
            _deviceId = graph.DeviceId;
            // Finds the name by searching for the first map entry whose value equals
            // graph.DeviceType. If nothing matches, FirstOrDefault returns a default pair and the
            // name becomes null.
            _deviceTypeName = CallFlowGraph.SkinnyDeviceTypeNames.FirstOrDefault(pair => pair.Value == graph.DeviceType).Key;
            _uccmAddress = graph.UccmAddress;
            _port = graph.UccmPort;

            // The port rule parses the text first. Non-numeric text and values of 0 or less get
            // the positive-integer message, and values above 65535 get the range message. For
            // example, "70000" fails on range, "0" fails as non-positive and "8080" passes.
            PortEditorViewModel = new IntEditorViewModel(5, UccmPort, (value) => {
                int isInt = 0;
                bool result = int.TryParse(value, out isInt);
                if (!result)
                    return @"Enter a valid positive integer.";
                else if (isInt <= 0)
                    return @"Enter a valid positive integer.";
                else if (isInt > 65535)
                    return @"Port number must less than 65536.";
                else
                    return String.Empty;
            });
            // Each committed port goes through UccmPort, so it updates _port and raises Modified.
            PortEditorViewModel.Changed += (s, e) => { UccmPort = PortEditorViewModel.Value; };
        }
    }

}
