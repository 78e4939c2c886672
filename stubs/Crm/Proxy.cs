// Stand-in for the CRM 4.0 web-service proxy (Microsoft.Crm.Sdk.Proxy) that RALVOVELEmailProvider and
// KeepAliveService are built against: plain public fields, as a generated proxy has them. The service
// reads the stand-in's data file (CrmData) instead of calling a CRM server.
using System;

namespace Microsoft.Crm.Sdk.Proxy
{
    public class CrmService
    {
        public string Url;
        public bool UseDefaultCredentials;
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        public string Fetch(string fetchXml) { return CrmStandIn.CrmData.Fetch(fetchXml); }

        public Response Execute(Request request)
        {
            if (request is WhoAmIRequest)
                return new WhoAmIResponse { OrganizationId = CrmStandIn.CrmData.Id("organizationid") };
            // Any request other than WhoAmIRequest throws NotSupportedException here, while the
            // CRM web service passes every request on to the server.
            throw new NotSupportedException(request.GetType().Name);
        }
    }

    public class CrmAuthenticationToken { public string OrganizationName; }
    public abstract class Request { }
    public abstract class Response { }
    public class WhoAmIRequest : Request { }
    public class WhoAmIResponse : Response { public Guid OrganizationId; }

    public abstract class BusinessEntity { }
    public class BusinessEntityCollection { public BusinessEntity[] BusinessEntities; }
    public class Key { public Guid Value; }
    public class Picklist { public int Value; }
    public class Lookup { public string type; public string name; public Guid Value; }

    public class email : BusinessEntity
    {
        public Key activityid;
        public string subject;
        public string description;
        public Picklist prioritycode;
        public activityparty[] from;
        public activityparty[] to;
        public activityparty[] cc;
        public activityparty[] bcc;
        public string torecipients;
    }

    public class activityparty : BusinessEntity
    {
        public Lookup partyid;
        public string addressused;
    }

    public class activitymimeattachment : BusinessEntity
    {
        public string body;
        public string filename;
        public string mimetype;
    }
}
