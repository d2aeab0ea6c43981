// Stand-in for the CRM SDK client assemblies: the SOAP clients CrmService and MetadataService and
// the types that CRMAssocManyToMany sends and reads through them, with only the members it calls.
using System;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace Microsoft.Crm.Sdk
{
    /// <summary>
    /// Sent as a SOAP header with every call, so that the server knows the organization.
    /// </summary>
    [XmlRoot(Namespace = CrmAuthenticationToken.Namespace)]
    public class CrmAuthenticationToken : SoapHeader
    {
        /// <summary>
        /// XML namespace of the services' messages and types.
        /// </summary>
        public const string Namespace = "urn:crm-web-services";

        public string OrganizationName;
    }

    public class Moniker
    {
        public Guid Id;
        public string Name;
    }
}

namespace Microsoft.Crm.Sdk.Metadata
{
    [Flags]
    public enum EntityItems
    {
        IncludeAttributes = 1,
        IncludeRelationships = 2
    }

    public class EntityMetadata
    {
        public ManyToManyMetadata[] ManyToManyRelationships;
    }

    public class ManyToManyMetadata
    {
        public string IntersectEntityName;
        public string Entity1LogicalName;
        public string Entity2LogicalName;
        public string Entity1IntersectAttribute;
        public string Entity2IntersectAttribute;
    }
}

namespace Microsoft.Crm.SdkTypeProxy
{
    /// <summary>
    /// A request of Execute. Each derived type is listed here, so that it travels as the SOAP body.
    /// </summary>
    [XmlInclude(typeof(AssociateEntitiesRequest)), XmlInclude(typeof(RetrieveEntityRequest))]
    public abstract class Request
    {
    }

    [XmlInclude(typeof(AssociateEntitiesResponse)), XmlInclude(typeof(RetrieveEntityResponse))]
    public abstract class Response
    {
    }

    public class AssociateEntitiesRequest : Request
    {
        public Moniker Moniker1;
        public Moniker Moniker2;
        public string RelationshipName;
    }

    public class AssociateEntitiesResponse : Response
    {
    }

    [WebServiceBinding(Namespace = CrmAuthenticationToken.Namespace)]
    public class CrmService : SoapHttpClientProtocol
    {
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        [SoapHeader("CrmAuthenticationTokenValue")]
        [SoapDocumentMethod(CrmAuthenticationToken.Namespace + "/Execute")]
        public Response Execute(Request request)
        {
            return (Response)Invoke("Execute", new object[] { request })[0];
        }

        [SoapHeader("CrmAuthenticationTokenValue")]
        [SoapDocumentMethod(CrmAuthenticationToken.Namespace + "/Fetch")]
        public string Fetch(string fetchXml)
        {
            return (string)Invoke("Fetch", new object[] { fetchXml })[0];
        }
    }
}

namespace Microsoft.Crm.SdkTypeProxy.Metadata
{
    public class RetrieveEntityRequest : Request
    {
        public bool RetrieveAsIfPublished;
        public string LogicalName;
        public EntityItems EntityItems;
    }

    public class RetrieveEntityResponse : Response
    {
        public EntityMetadata EntityMetadata;
    }

    [WebServiceBinding(Namespace = CrmAuthenticationToken.Namespace)]
    public class MetadataService : SoapHttpClientProtocol
    {
        public CrmAuthenticationToken CrmAuthenticationTokenValue;

        [SoapHeader("CrmAuthenticationTokenValue")]
        [SoapDocumentMethod(CrmAuthenticationToken.Namespace + "/Execute")]
        public Response Execute(Request request)
        {
            return (Response)Invoke("Execute", new object[] { request })[0];
        }
    }
}
