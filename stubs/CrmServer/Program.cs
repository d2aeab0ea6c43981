// Stand-in for the CRM server: answers the SOAP endpoints CrmService.asmx and MetadataService.asmx
// that the stubs/CrmSdk clients call, for the organizations of an XML data file, on a loopback
// HttpListener. The links that it associates last for as long as it runs.
using System;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace CrmServer
{
    class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Crm = CrmAuthenticationToken.Namespace;
        private const string CrmServicePath = "/MSCrmServices/2007/CrmService.asmx";
        private const string MetadataServicePath = "/MSCrmServices/2007/MetadataService.asmx";

        // The argument of Execute and its result, as the clients' SoapDocumentMethod calls name them.
        private static readonly XmlSerializer RequestSerializer = new XmlSerializer(typeof(Request), null, new Type[0], new XmlRootAttribute("request"), CrmAuthenticationToken.Namespace);
        private static readonly XmlSerializer ResponseSerializer = new XmlSerializer(typeof(Response), null, new Type[0], new XmlRootAttribute("ExecuteResult"), CrmAuthenticationToken.Namespace);

        /// <summary>
        /// Usage: CrmServer.exe <loopback prefix, such as http://localhost:5555/> <organizations.xml>
        /// </summary>
        static void Main(string[] args)
        {
            XElement organizations = XElement.Load(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on {0}", args[0]);

            while (true)
                Answer(listener.GetContext(), organizations);
        }

        /// <summary>
        /// Answers one SOAP call of the token's organization, or a SOAP fault whose detail says why not.
        /// </summary>
        private static void Answer(HttpListenerContext context, XElement organizations)
        {
            XElement call = XElement.Load(context.Request.InputStream);
            XElement method = call.Element(Soap + "Body").Elements().First();
            string service = context.Request.Url.AbsolutePath;
            XElement answer;
            try
            {
                // The organization comes from the token header alone and no user credentials are
                // checked, unlike the real CRM server, which authenticates the caller.
                XElement organization = Find(organizations, "organization", (string)call.Descendants(Crm + "OrganizationName").FirstOrDefault());

                if (service == CrmServicePath && method.Name == Crm + "Fetch")
                {
                    answer = new XElement(Crm + "FetchResponse", new XElement(Crm + "FetchResult", Fetch(organization, method.Value)));
                }
                else
                {
                    Request request = (Request)RequestSerializer.Deserialize(method.Elements().First().CreateReader());
                    Response response;
                    if (service == CrmServicePath && request is AssociateEntitiesRequest)
                        response = Associate(organization, (AssociateEntitiesRequest)request);
                    else if (service == MetadataServicePath && request is RetrieveEntityRequest)
                        response = RetrieveEntity(organization, (RetrieveEntityRequest)request);
                    else
                        throw new Exception(string.Format("{0} does not answer {1}", service, request.GetType().Name));

                    XDocument result = new XDocument();
                    using (XmlWriter writer = result.CreateWriter())
                        ResponseSerializer.Serialize(writer, response);
                    answer = new XElement(Crm + "ExecuteResponse", result.Root);
                }
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                answer = new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Server"),
                    new XElement("faultstring", ex.Message),
                    new XElement("detail", new XElement("error", ex.Message)));
            }

            context.Response.ContentType = "text/xml; charset=utf-8";
            new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", answer))
                .Save(context.Response.OutputStream, SaveOptions.DisableFormatting);
            context.Response.Close();
        }

        /// <summary>
        /// The child of the given kind and name, such as an organization's entity.
        /// </summary>
        private static XElement Find(XElement parent, string kind, string name)
        {
            XElement found = parent.Elements(kind).FirstOrDefault(e => (string)e.Attribute("name") == name);
            if (found == null)
                throw new Exception(string.Format("No {0} '{1}'", kind, name));

            return found;
        }

        /// <summary>
        /// The entity's N:N relationships. Its metadata holds nothing else that the clients read.
        /// </summary>
        private static Response RetrieveEntity(XElement organization, RetrieveEntityRequest request)
        {
            Find(organization, "entity", request.LogicalName);

            // EntityItems and RetrieveAsIfPublished are ignored, and only N:N relationships come
            // back, whereas the real MetadataService returns the attributes and other
            // relationships that EntityItems asks for.
            return new RetrieveEntityResponse
            {
                EntityMetadata = new EntityMetadata
                {
                    ManyToManyRelationships = organization.Elements("relationship")
                        .Where(r => (string)r.Attribute("entity1") == request.LogicalName || (string)r.Attribute("entity2") == request.LogicalName)
                        .Select(r => new ManyToManyMetadata
                        {
                            IntersectEntityName = (string)r.Attribute("name"),
                            Entity1LogicalName = (string)r.Attribute("entity1"),
                            Entity2LogicalName = (string)r.Attribute("entity2"),
                            Entity1IntersectAttribute = (string)r.Attribute("attribute1"),
                            Entity2IntersectAttribute = (string)r.Attribute("attribute2")
                        }).ToArray()
                }
            };
        }

        /// <summary>
        /// The rows of an intersect entity, one result a link, its intersect attributes as elements.
        /// </summary>
        private static string Fetch(XElement organization, string fetchXml)
        {
            // Only the entity name of the FetchXML is read, so its attributes and conditions are
            // ignored and every link of the relationship is returned, unlike the real Fetch, which
            // applies them.
            XElement relationship = Find(organization, "relationship", (string)XElement.Parse(fetchXml).Element("entity").Attribute("name"));

            return new XElement("resultset", relationship.Elements("link").Select(link =>
                new XElement("result", link.Attributes().Select(a => new XElement(a.Name, a.Value))))).ToString();
        }

        /// <summary>
        /// Links the two records, each put on the side of the relationship whose entity it names.
        /// </summary>
        private static Response Associate(XElement organization, AssociateEntitiesRequest request)
        {
            XElement relationship = Find(organization, "relationship", request.RelationshipName);
            Moniker first = request.Moniker1.Name == (string)relationship.Attribute("entity1") ? request.Moniker1 : request.Moniker2;
            Moniker second = first == request.Moniker1 ? request.Moniker2 : request.Moniker1;
            if (first.Name != (string)relationship.Attribute("entity1") || second.Name != (string)relationship.Attribute("entity2"))
                throw new Exception(string.Format("{0} does not join {1} and {2}", request.RelationshipName, request.Moniker1.Name, request.Moniker2.Name));

            foreach (Moniker moniker in new[] { first, second })
                if (!Find(organization, "entity", moniker.Name).Elements("record").Any(r => (Guid)r.Attribute("id") == moniker.Id))
                    throw new Exception(string.Format("No {0} with id {1}", moniker.Name, moniker.Id));

            string attribute1 = (string)relationship.Attribute("attribute1"), attribute2 = (string)relationship.Attribute("attribute2");
            if (relationship.Elements("link").Any(l => (Guid)l.Attribute(attribute1) == first.Id && (Guid)l.Attribute(attribute2) == second.Id))
                throw new Exception(string.Format("{0} {1} and {2} {3} are linked already", first.Name, first.Id, second.Name, second.Id));

            relationship.Add(new XElement("link", new XAttribute(attribute1, first.Id), new XAttribute(attribute2, second.Id)));
            return new AssociateEntitiesResponse();
        }
    }
}
