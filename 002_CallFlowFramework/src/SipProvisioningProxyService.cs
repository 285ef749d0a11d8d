/*
 * Resolves SIP line credentials for a provisioning id, first from a named memory-mapped region
 * shared by processes on the machine, then from the provisioning server over HTTP.
 * GetLineCredentials holds a machine-wide named mutex per provisioning id around both lookups, so
 * one process fetches and stores the list while the others wait and then read it from shared
 * memory. The region holds a 4-byte length followed by the decrypted JSON payload for all lines of
 * the provisioning. The instance keeps its mapping open in _mmf until Close disposes it.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using CallFlowFramework.Helpers;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace CallFlowFramework
{
    /// <summary>
    /// Sip Provisioning Proxy Service
    /// </summary>
    internal class SipProvisioningProxyService : ITelephonyService
    {        
        /// <summary>
        /// Gets or sets Sip Provisioning Server Url
        /// </summary>
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                // A trailing slash is added so the request path can be appended directly; a value
                // not ending in "/" gets one, so "Provisioning/GetLineCredentials" concatenates
                // into a valid path.
                string url = value;
                if (!value.EndsWith("/"))
                    url += "/";

                // Setting the same URL again, with or without the slash, is accepted; only a
                // different URL after a non-empty one throws, which keeps one server per service
                // instance.
                if (!string.IsNullOrWhiteSpace(_url) && _url != url)
                {
                    throw new Exception("Only one Sip Provisioning Server Url can be associte with the script.");
                }

                _url = url;
            }
        }

        /// <summary>
        /// Gets Line Credentials
        /// </summary>
        /// <param name="provisioning_id">Provisioning Id</param>
        /// <param name="line_id">Line Id</param>
        /// <returns>Line Credentials</returns>
        public LineCredentialsMessage GetLineCredentials(Guid provisioning_id, string line_id)
        {
            // A named mutex is visible to every process on the machine, so scripts using the same
            // provisioning id take turns at the read-or-fetch-and-store sequence; different ids
            // use different mutexes and do not block each other.
            Mutex mutex = new Mutex(false, "sip_provisioning_mutex_" + provisioning_id.ToString());
            mutex.WaitOne();

            try
            {                
                // Returns null only when no mapping with this id's name exists; if the mapping
                // exists but lacks the line, that method throws and the server is not asked.
                var call = _getLineCredentialsFromSharedMemory(provisioning_id, line_id);                
                if (call == null)
                {
                    // Reached only when no process has stored the list yet; this call also creates
                    // and fills the mapping, and it returns null when the server's list has no
                    // entry for line_id.
                    call = _getLineCredentialsFromHostedStorage(provisioning_id, line_id);
                    if (call == null)
                        throw new Exception(string.Format("Line Credentilas not found for Provisioning Id = \"{0}\", Line Id = \"{1}\"", provisioning_id, line_id));                        
                }

                return call;
            }
            finally
            {
                // Released in finally so an exception from either lookup does not leave other
                // processes blocked in WaitOne.
                mutex.ReleaseMutex();
            }
        }

        public void Close()
        {
            // Disposing releases this process's handle on the shared region; the named mapping
            // stays reachable only while some process still holds a handle.
            if (_mmf != null)
                _mmf.Dispose();
        }

        /// <summary>
        /// Parses JSON byte array to LineCredentialsMessage collection
        /// </summary>
        /// <param name="arr">JSON byte array</param>
        /// <returns>Parsed LineCredentialsMessage collection</returns>
        private LineCredentialsMessage[] _arrayToLineCredentialsMessage(byte[] arr)
        {
            // Null or empty input yields null, which callers treat as no list.
            if (arr == null || arr.Length == 0)
                return null;

            // The bytes are read as UTF-16 code units, two bytes per char in machine byte order;
            // for example, 10 bytes become 5 chars.
            char[] data = new char[arr.Length / sizeof(char)];
            System.Buffer.BlockCopy(arr, 0, data, 0, arr.Length);

            string json_str = new string(data);       
            return JsonHelpers.LoadFromJson<LineCredentialsMessage[]>(json_str);
        }
        
        /// <summary>
        /// Stores Line Credentails to shared memory
        /// </summary>
        /// <param name="provisioning_id">Provisioning Id</param>
        /// <param name="arr">Line Credentials json array</param>
        private void _storeLineCredentialsArrayToSharedMemory(Guid provisioning_id, byte[] arr)
        {
            if (_mmf == null)
            {
                // Only the creating instance records _provisioningId, so an instance that opened
                // an existing mapping keeps Guid.Empty and the reader's id check applies only to
                // creators. The size is 10 MiB, or 10485760 bytes.
                _mmf = MemoryMappedFile.CreateNew("sip_provisioning_mmf_" + provisioning_id.ToString(), 1024 * 1024 * 10);
                _provisioningId = provisioning_id;
            }

            // Layout: bytes 0 to 3 hold the payload length from BitConverter, and the payload
            // follows at offset 4; the reader depends on this exact layout.
            using (var stream = _mmf.CreateViewStream(0, 1024 * 1024 * 10, MemoryMappedFileAccess.Write))
            {
                // first 4 bytes contain arr length
                stream.Write(BitConverter.GetBytes(arr.Length), 0, 4);

                // Write data to map storage
                if (arr.Length > 0)
                {
                    stream.Write(arr, 0, arr.Length);
                }
            }
        }
        
        /// <summary>
        /// Gets line credentials from shared memory
        /// </summary>        
        /// <param name="provisioning_id">Provisioning Id</param>
        /// <param name="line_id">Line Id</param>        
        /// <returns>Line credentials</returns>
        private LineCredentialsMessage _getLineCredentialsFromSharedMemory(Guid provisioning_id, string line_id)
        {
            if (_mmf == null)
            {
                try
                {
                    // The name is built from the provisioning id in the same way as the writer's,
                    // so any process with the same id opens the same region.
                    _mmf = MemoryMappedFile.OpenExisting("sip_provisioning_mmf_" + provisioning_id.ToString());
                }
                catch (FileNotFoundException)
                {
                    return null;
                }
            }

            // One instance serves one provisioning id, because the mapping it created in _mmf
            // belongs to the id it was created for.
            if (_provisioningId != Guid.Empty && _provisioningId != provisioning_id)
                throw new Exception("Provisioning Id should be the same during whole script time");

            byte[] arr = null;
            using (var stream = _mmf.CreateViewStream(0, 1024 * 1024 * 10, MemoryMappedFileAccess.Read))
            {
                // first 4 bytes contain arr length to allocate
                byte[] tmp = new byte[4];

                stream.Read(tmp, 0, 4);
                // A length of 0 or less leaves arr null, which parses to null and ends in the
                // not-found exception below.
                int len = BitConverter.ToInt32(tmp, 0);

                if (len > 0)
                {
                    arr = new byte[len];
                    stream.Read(arr, 0, len);
                }
            }

            var list = _arrayToLineCredentialsMessage(arr);
            if (list != null)
            {
                // The first entry whose LineId equals line_id is used; later duplicates are
                // ignored.
                var call = list.FirstOrDefault(lc => lc.LineId == line_id);
                if (call != null)
                    return call;
            }

            throw new Exception(string.Format("Error getting line credentials: Line Id = {0} not found in Provisioning = {1}", line_id, provisioning_id));
        }
        
        /// <summary>
        /// Gets line credentials from hosted storage (server)      
        /// </summary>        
        /// <param name="provisioning_id">Provisining Id</param>
        /// <param name="line_id">Line Id</param>        
        /// <returns>Line credentials</returns>
        private LineCredentialsMessage _getLineCredentialsFromHostedStorage(Guid provisioning_id, string line_id)
        {
            // The request asks for the whole provisioning's line list; line_id is applied locally
            // after decryption.
            var req = (HttpWebRequest)WebRequest.Create(_url + "Provisioning/GetLineCredentials?provisioning_id=" + provisioning_id.ToString());
            
            try
            {
                // GetResponse throws WebException for error status codes, so most non-OK statuses
                // reach the catch below rather than this switch.
                var resp = (HttpWebResponse)req.GetResponse();
                try
                {
                    switch (resp.StatusCode)
                    {
                        case HttpStatusCode.OK:                         
                            string s;
                            using (var reader = new StreamReader(resp.GetResponseStream()))
                            {
                                s = reader.ReadToEnd();
                            }

                            // The body is Base64 text of encrypted bytes; after DecryptData, the
                            // result is the UTF-16 JSON array that _arrayToLineCredentialsMessage
                            // expects.
                            byte[] encrypted_data = System.Convert.FromBase64String(s);

                            byte[] data = CryptoHelper.DecryptData(encrypted_data);

                            var list = _arrayToLineCredentialsMessage(data);

                            // store json array to shared memory
                            _storeLineCredentialsArrayToSharedMemory(provisioning_id, data);

                            // The full list was stored before filtering, so later lookups in any
                            // process read it from shared memory even when this line_id is missing
                            // and null is returned here.
                            var call = list.FirstOrDefault(lc => lc.LineId == line_id);
                            return call;

                        case HttpStatusCode.NotFound:
                            throw new Exception(string.Format("Error getting line credentials from the server: provisioning with id {0} not found", provisioning_id));
                        case (HttpStatusCode)420: // Provisining is not started yet         
                            throw new Exception(string.Format("Error getting line credentials from the server: provisioning is not started yet"));
                        case (HttpStatusCode)421: // expired provisioning            
                            throw new Exception(string.Format("Error getting line credentials from the server: provisioning has expired"));                    
                        default:                            
                            throw new Exception(string.Format("Error getting line credentials from the server: server response = {0}", resp.StatusCode));
                    }
                }
                finally
                {
                    resp.Close();
                }
            }
            catch (WebException exc)
            {
                // A protocol error carries the server response, and its status picks the message;
                // a network failure without a response falls through to the generic message.
                if (exc.Response != null)
                {
                    switch (((HttpWebResponse)exc.Response).StatusCode)
                    {                            
                        case (HttpStatusCode)420: // Provisining is not started yet         
                            throw new Exception(string.Format("Error getting line credentials from the server: provisioning is not started yet"));
                        case (HttpStatusCode)421: // expired provisioning            
                            throw new Exception(string.Format("Error getting line credentials from the server: provisioning has expired"));                                                    
                        default:                            
                            throw new Exception(string.Format("Error getting line credentials from the server: server response = {0}", ((HttpWebResponse)exc.Response).StatusCode));
                    }
                }

                throw new Exception(string.Format("Error getting line credentials from the server: {0}", exc.Message));
            }
            catch (Exception exc)
            {
                // Every other exception from the try, including those thrown by the status switch,
                // is rethrown with this prefix added to its message.
                throw new Exception(string.Format("Error getting line credentials from the server: {0}", exc.Message));
            }
        }


        /// <summary>
        /// Guid.Empty means this instance has not created a mapping itself.
        /// </summary>
        private Guid _provisioningId = Guid.Empty;
       /// <summary>
       /// Empty until the Url setter runs; the setter's one-URL check treats empty as unset.
       /// </summary>
       private string _url = "";
       private const int _memSize = 1024 * 1024 * 10;
       private MemoryMappedFile _mmf;
    }
}
