// Stand-in for the Microsoft CRM 4.0 SDK's web-service types (Microsoft.Crm.SdkTypeProxy and
// .Metadata): the services, requests and responses that the project uses. The services do not call
// a CRM server; they read and write the stand-in's data file (CrmData).
using System;
using System.Net;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.Sdk.Query;

namespace Microsoft.Crm.SdkTypeProxy
{
    public class CrmService
    {
        public string Url;
        public ICredentials Credentials;
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        public string Fetch(string fetchXml) { return CrmData.Fetch(fetchXml); }

        public Response Execute(Request request)
        {
            switch (request)
            {
                case RetrieveRequest retrieve:
                    // ReturnDynamicEntities is not read here, unlike the SDK, which gives a typed
                    // entity when it is false.
                    return new RetrieveResponse { BusinessEntity = CrmData.Retrieve(retrieve.Target.EntityName, retrieve.Target.EntityId, retrieve.ColumnSet.Attributes) };
                case CreateRequest create:
                    CrmData.Create(create.Target.Entity);
                    return new CreateResponse();
                case UpdateRequest update:
                    CrmData.Update(update.Target.Entity);
                    return new UpdateResponse();
                case AddMemberListRequest add:
                    CrmData.AddMember(add.ListId, add.EntityId);
                    return new AddMemberListResponse();
                case RemoveMemberListRequest remove:
                    CrmData.RemoveMember(remove.ListId, remove.EntityId);
                    return new RemoveMemberListResponse();
                case ExecuteFetchRequest fetch:
                    return new ExecuteFetchResponse { FetchXmlResult = CrmData.Fetch(fetch.FetchXml) };
                case WhoAmIRequest _:
                    // This response carries no ids, unlike the SDK's, which gives the caller's
                    // user, business unit and organization ids.
                    return new WhoAmIResponse();
            }
            throw new NotSupportedException(request.GetType().Name);
        }
    }

    public abstract class Request { }
    public abstract class Response { }

    public class TargetRetrieveDynamic { public string EntityName; public Guid EntityId; }
    public class TargetCreateDynamic { public DynamicEntity Entity; }
    public class TargetUpdateDynamic { public DynamicEntity Entity; }

    public class RetrieveRequest : Request { public TargetRetrieveDynamic Target; public ColumnSet ColumnSet; public bool ReturnDynamicEntities; }
    public class RetrieveResponse : Response { public BusinessEntity BusinessEntity; }
    public class CreateRequest : Request { public TargetCreateDynamic Target; }
    public class CreateResponse : Response { }
    public class UpdateRequest : Request { public TargetUpdateDynamic Target; }
    public class UpdateResponse : Response { }
    public class AddMemberListRequest : Request { public Guid ListId; public Guid EntityId; }
    public class AddMemberListResponse : Response { }
    public class RemoveMemberListRequest : Request { public Guid ListId; public Guid EntityId; }
    public class RemoveMemberListResponse : Response { }
    public class ExecuteFetchRequest : Request { public string FetchXml; }
    public class ExecuteFetchResponse : Response { public string FetchXmlResult; }
    public class WhoAmIRequest : Request { }
    public class WhoAmIResponse : Response { }
}

namespace Microsoft.Crm.SdkTypeProxy.Metadata
{
    public class MetadataService
    {
        public string Url;
        public ICredentials Credentials;
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        public MetadataServiceResponse Execute(MetadataServiceRequest request)
        {
            // Any other request fails this cast with InvalidCastException, and only the attribute
            // type is filled in.
            RetrieveAttributeRequest attribute = (RetrieveAttributeRequest)request;
            return new RetrieveAttributeResponse
            {
                AttributeMetadata = new AttributeMetadata { AttributeType = new CrmAttributeType { Value = CrmData.Metadata(attribute.EntityLogicalName, attribute.LogicalName) } }
            };
        }
    }

    public abstract class MetadataServiceRequest { }
    public abstract class MetadataServiceResponse { }
    public class RetrieveAttributeRequest : MetadataServiceRequest { public string EntityLogicalName; public string LogicalName; }
    public class RetrieveAttributeResponse : MetadataServiceResponse { public AttributeMetadata AttributeMetadata; }
}
