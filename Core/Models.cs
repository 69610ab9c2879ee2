/*
 * Carries a client's ID, names and phone fields as plain settable strings between connectors and
 * host; the call and settings types carry no data.
 */
namespace FetchIT.Core.DatabaseModels
{
    /// <summary>
    /// Every property must stay a string: the host's Describe casts each property value to string
    /// and lists each one other than ID and names as a number slot.
    /// </summary>
    public class PhoneClient
    {
        public string ClientId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string WorkPhone { get; set; }
        public string FaxNo { get; set; }
        public string CellPhone { get; set; }
        public string SpouseCell { get; set; }
        public string HomePhone { get; set; }
        public string CellPhone2 { get; set; }
        public string USERDEF1 { get; set; }
        public string USERDEF2 { get; set; }
        public string USERDEF3 { get; set; }
        public string USERDEF4 { get; set; }
        public string USERDEF5 { get; set; }
    }

    /// <summary>The incoming call that a fetch is made for.</summary>
    public class IncomingCallMQTT
    {
    }
}

namespace FetchIT.Core.Settings
{
    public class FetchClientSettings
    {
    }
}
