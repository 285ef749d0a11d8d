// Stand-in data of the SIP provisioning service: one provisioning (its id, the time span in which it
// runs) and the line credentials it hands out.
using System;
using System.Collections.Generic;

namespace ProvisioningServer
{
    public class LineCredentials
    {
        public string LineId { get; set; }
        public string AuthorizationName { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string Proxy { get; set; }
    }

    public class Provisioning
    {
        public Guid ProvisioningId { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public List<LineCredentials> Lines { get; set; }
    }
}
