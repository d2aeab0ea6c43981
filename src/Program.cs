/*
 * Copies the rows of an N:N association between two entities out of a CRM organization into a
 * comma-separated file, or reads such a file and recreates each association in an organization.
 * Main checks the arguments, strips their quotes, builds a CrmService and a MetadataService for
 * the given server URL and organization, and dispatches to Import or Export by the first argument.
 * Both operations add to counters passed by ref, which Main prints at the end. Export writes one
 * "id1,id2" line per intersect row with the EntityName1 id first, and Import reads lines in that
 * same order. Exceptions reach Main's catch blocks, which print their details before the final
 * key-press pause.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Web.Services.Protocols;
using System.Xml;

using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.Sdk.Metadata;
using Microsoft.Crm.SdkTypeProxy.Metadata;

namespace CRMAssocManyToMany
{
    /// <summary>
    /// This sample demonstrates a method to export a Many to Many(N:N) association's
    /// data and import it into another CRM organization.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Positions in the args array, in the order the usage text lists them; for example,
        /// args[OperationType] is "import" or "export" and args[Filename] is the file path.
        /// </summary>
        private const int OperationType = 0;
        private const int ServerUrl = 1;
        private const int OrgName = 2;
        private const int RelationshipName = 3;
        private const int EntityName1 = 4;
        private const int EntityName2 = 5;
        private const int Filename = 6;

        static void Main(string[] args)
        {
            int recordCounter = 0, errorCount = 0;

            try
            {
                // Exactly seven arguments are required. With any other count only the usage text
                // is printed, and no service is created.
                if (args.Length != 7)
                {
                    Console.WriteLine("Invalid Command line Arguements");
                    Console.WriteLine();
                    Console.WriteLine("Usage  : CRMAssocManyToMany.exe <import|export> <server url> <orgname> <N:N relationshipname> <EntityName1> <EntityName2> <Filename>");
                    Console.WriteLine();
                    Console.WriteLine("Example: CRMAssocManyToMany.exe import \"http:/CRM:5555\" \"MyOrg\" \"contactleads_association\" \"lead\" \"contact\" \"C:\\Import.txt\"");
                    Console.WriteLine();
                }
                else
                {
                    // Removes every double quote, including embedded ones, so a quoted value such
                    // as "\"MyOrg\"" becomes MyOrg before it is used in URLs and names.
                    for (int i = 0; i < args.Length; i++)
                        args[i] = args[i].Replace("\"", "");

                    CrmService crmService = GetCrmService(args);
                    MetadataService metadataService = GetMetadataService(args);

                    // The comparison is case-insensitive, so "IMPORT" and "Import" also select
                    // this branch.
                    if (args[OperationType].ToLower() == "import")
                    {
                        Import(args, ref recordCounter, ref errorCount, crmService);
                    }

                    else if (args[OperationType].ToLower() == "export")
                    {
                        Export(args, ref recordCounter, ref errorCount, crmService, metadataService);     
                    }
                    
                    else
                    {
                        // This exception is handled by the general catch below, so it prints
                        // "ERROR" and the message, and the summary line is skipped.
                        throw new Exception("'import' or 'export' are the only valid values for the first parameter");
                    }

                    // Reached only when the chosen operation finishes without an exception.
                    Console.WriteLine("{0} Associations Processed with {1} Errors", recordCounter, errorCount);
                }
            }//Main try

            catch (System.Web.Services.Protocols.SoapException ex)
            {
                // For CRM web service faults, Detail carries the server's error description, which
                // is more specific than Message.
                Console.WriteLine(ex.Detail.InnerText);
                Console.WriteLine(ex.Message);

                if (ex.InnerException != null)
                    Console.WriteLine(ex.InnerException.Message);

                Console.WriteLine(ex.StackTrace);
            }

            catch (System.Exception ex)
            {
                Console.WriteLine("ERROR");
                Console.WriteLine(ex.Message);

                if (ex.InnerException != null)
                    Console.WriteLine(ex.InnerException.Message);

                Console.WriteLine(ex.StackTrace);
            }
            // Runs after success, after the usage text and after either catch, so the console
            // window always waits for a key.
            Console.WriteLine("Press any key to continue");
            Console.ReadKey();

        }//Main()

        /// <summary>
        /// Initialize and authenticate instance of the Metadataservice
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static MetadataService GetMetadataService(string[] args)
        {

            // DefaultCredentials sends the Windows identity of the user running the tool.
            MetadataService service = new MetadataService();
            service.Credentials = CredentialCache.DefaultCredentials;
            // Read the web service URL and Security token from the App. Settings File.
            CrmAuthenticationToken token = new CrmAuthenticationToken();
            // The organization name in the token selects which organization on the server the
            // calls address.
            token.OrganizationName = args[OrgName];

            // Code to read the App. Settings File Values
            service.Url = string.Format(Properties.Settings.Default.MetadataServicePath, args[ServerUrl]);
            service.CrmAuthenticationTokenValue = token;
            // Sends the credentials with the first request instead of waiting for an
            // authentication challenge.
            service.PreAuthenticate = true;

            return service;
        }
        /// <summary>
        /// Initialize and authenticate instance of the CrmService
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static CrmService GetCrmService(string[] args)
        {

            CrmService service = new CrmService();
            service.Credentials = CredentialCache.DefaultCredentials;

            // Read the url and security token for web service from app.config.	
            CrmAuthenticationToken token = new CrmAuthenticationToken();

            // Code to read the App. Settings File Values
            token.OrganizationName = args[OrgName];
            service.CrmAuthenticationTokenValue = token;


            service.Url = string.Format(Properties.Settings.Default.CrmServicePath, args[ServerUrl]);

            return service;
        }

        /// <summary>
        /// Imports the association file into CRM via the CRM webservice Associate function.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="recordCounter"></param>
        /// <param name="errorCount"></param>
        /// <param name="crmService"></param>
        private static void Import(string[] args, ref int recordCounter, ref int errorCount, CrmService crmService)
        {
            // Each line is expected to hold two GUIDs: the EntityName1 record first and the
            // EntityName2 record second, the layout Export writes.
            using (StreamReader sr = new StreamReader(args[Filename]))
            {
                string aLine = sr.ReadLine();
                while (aLine != null)
                {
                    string[] lineParts = aLine.Split(',');

                    // Lines that do not split into exactly two parts, such as blank lines or
                    // "a,b,c", are skipped without being counted or reported.
                    if (lineParts.Length == 2)
                    {
                        AssociateEntitiesRequest ar = new AssociateEntitiesRequest();
                        ar.Moniker1 = new Moniker();
                        // Removing braces lets both "{guid}" and a bare guid parse. A value that
                        // is not a GUID throws FormatException. The catch below does not handle
                        // that exception, so it ends the whole import in Main's general handler.
                        ar.Moniker1.Id = new Guid(lineParts[0].Replace("{", "").Replace("}", ""));
                        ar.Moniker1.Name = args[EntityName1];

                        ar.Moniker2 = new Moniker();
                        ar.Moniker2.Id = new Guid(lineParts[1].Replace("{", "").Replace("}", ""));
                        ar.Moniker2.Name = args[EntityName2];

                        ar.RelationshipName = args[RelationshipName];

                        try
                        {
                            
                            crmService.Execute(ar);
                        }
                        catch (SoapException crmEx)
                        {
                            Console.WriteLine("Error Line " + (recordCounter + 1) + ", Error Message: " + crmEx.Detail.InnerText);
                            errorCount++;
                        }
                        // Counted whether the association succeeded or failed, so the summary's
                        // total includes errors.
                        recordCounter++;
                    }
                    aLine = sr.ReadLine();
                }//end of while loop
            }
        }
        /// <summary>
        /// Exports the association data into a flatfile.
        /// CRM metadata is used to extract the attribute lookup for each participant (entity) in the association.
        /// </summary>
        /// <param name="args"></param>
        /// <param name="recordCounter"></param>
        /// <param name="errorCount"></param>
        /// <param name="crmService"></param>
        /// <param name="metadataService"></param>
        private static void Export(string[] args, ref int recordCounter, ref int errorCount, CrmService crmService, MetadataService metadataService)
        {
            // First we have to get the entity's metadata in order to get the relationship's metadata
            Microsoft.Crm.SdkTypeProxy.Metadata.RetrieveEntityRequest request = new Microsoft.Crm.SdkTypeProxy.Metadata.RetrieveEntityRequest
            {
                RetrieveAsIfPublished = true,
                LogicalName = args[RelationshipName],
                EntityItems = EntityItems.IncludeAttributes | EntityItems.IncludeRelationships
            };
            // Retrieve all the metadata info for the entity.
            EntityMetadata entityMetadata = null;

            // Replaces the logical name set in the initializer. The request must include
            // relationships so that ManyToManyRelationships is populated.
            request.LogicalName = args[EntityName1];
            try
            {
                Microsoft.Crm.SdkTypeProxy.Metadata.RetrieveEntityResponse response = (RetrieveEntityResponse)metadataService.Execute(request);
                entityMetadata = response.EntityMetadata;
            }
            catch (Exception ex)
            {

                // Keeps the service failure as the inner exception, and Main prints its message.
                throw new Exception(string.Format("Could not retrieve metadata for entity '{0}'", args[EntityName1]), ex);
            }


            // Reuses the same request with the second entity name. Its result replaces the first
            // entity's metadata in entityMetadata, so the relationship search below runs over the
            // second entity's relationships.
            request.LogicalName = args[EntityName2];
            try
            {
                Microsoft.Crm.SdkTypeProxy.Metadata.RetrieveEntityResponse response = (RetrieveEntityResponse)metadataService.Execute(request);
                entityMetadata = response.EntityMetadata;
            }
            catch (Exception ex)
            {

                throw new Exception(string.Format("Could not retrieve metadata for entity '{0}'", args[EntityName2]), ex);
            }


            try
            {
                Microsoft.Crm.SdkTypeProxy.Metadata.RetrieveEntityResponse response = (RetrieveEntityResponse)metadataService.Execute(request);
                EntityMetadata nnRelationshipMetadata = response.EntityMetadata;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Could not retrieve metadata for N:N Relationship '{0}'", args[RelationshipName]), ex);
            }


            // Find the ManyToMany metadata for the values in args[] 
            ManyToManyMetadata manyToManyMetadata = entityMetadata.ManyToManyRelationships.Where(r =>
            {
                // Matches when the intersect entity name equals the relationship argument and both
                // entity slots hold one of the two given names, in either order. For example, with
                // arguments lead and contact, a relationship stored as Entity1=contact,
                // Entity2=lead still matches.
                if ((r.IntersectEntityName == args[RelationshipName]) &&
                    ((r.Entity1LogicalName == args[EntityName1]) || (r.Entity1LogicalName == args[EntityName2])) &&
                    ((r.Entity2LogicalName == args[EntityName1]) || (r.Entity2LogicalName == args[EntityName2])))
                    return true;

                return false;
            }).FirstOrDefault();


            // FirstOrDefault returns null when nothing matched, and this raises a descriptive
            // error before any file is created.
            if (manyToManyMetadata == null)
            {
                throw new Exception(string.Format("{0} is not a validation N:N relationship between {1} and {2}", args[RelationshipName], args[EntityName1], args[EntityName2]));
            }

            // The writer truncates or creates the output file. The finally block disposes it even
            // if the fetch or parsing throws.
            StreamWriter streamWriter = new StreamWriter(args[Filename]);
            try
            {
                // Queries the intersect entity itself for all attributes. Escaping the name keeps
                // characters such as quotes or angle brackets from breaking the fetch XML.
                string fetchRequest = "<fetch mapping='logical'> <entity name='" + System.Security.SecurityElement.Escape(args[RelationshipName]) + "'><all-attributes /></entity></fetch>";
                string fetchResponse = crmService.Fetch(fetchRequest);

                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, loading the response does not fetch any external DTDs or
                // entities it references.
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(fetchResponse);
                // Each result element under the resultset root is one association row. The
                // intersect attribute values appear as child elements named after the attributes.
                XmlNodeList results = xmlDoc.SelectNodes("resultset/result");

                    foreach (XmlNode aNode in results)
                    {
                        // Orders the columns so that the EntityName1 id always comes first. For
                        // example, with metadata Entity1=contact and arguments lead then contact,
                        // the else branch writes the lead id and then the contact id. If a result
                        // lacks either element, SelectSingleNode returns null and reading
                        // InnerText throws, which ends the export.
                        if (manyToManyMetadata.Entity1LogicalName == args[EntityName1])
                        {
                            streamWriter.WriteLine(string.Format("{0},{1}",
                                aNode.SelectSingleNode(manyToManyMetadata.Entity1IntersectAttribute).InnerText,
                                aNode.SelectSingleNode(manyToManyMetadata.Entity2IntersectAttribute).InnerText));
                        }
                        else
                        {
                            streamWriter.WriteLine(string.Format("{0},{1}",
                                aNode.SelectSingleNode(manyToManyMetadata.Entity2IntersectAttribute).InnerText,
                                aNode.SelectSingleNode(manyToManyMetadata.Entity1IntersectAttribute).InnerText));
                        }
                        // Counts rows written. Export has no per-row error handling, so errorCount
                        // stays as passed in.
                        recordCounter++;
                    }
                // Close flushes the buffered lines to disk. The Dispose call in the finally block
                // after it has no further effect.
                streamWriter.Close();
            }
            finally
            {
                if (streamWriter != null)
                    streamWriter.Dispose();
            }

        }//Export

    }//class

}//namespace
