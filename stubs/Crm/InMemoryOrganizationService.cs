// Stand-in for the CRM server: an in-memory organization service, which is also the factory that hands it to a
// workflow step. It keeps an org's records by logical name and does for real what the steps call; what they don't
// call throws NotSupportedException. It prints one line for each change it makes, so a run shows what a step did.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Crm
{
    /// <summary>
    /// Records live in one table per logical name, keyed by id. Every read returns a copy, and
    /// every write goes through Store or Write, so callers never hold a stored Entity.
    /// </summary>
    public sealed class InMemoryOrganizationService : IOrganizationService, IOrganizationServiceFactory
    {
        private readonly Dictionary<string, Dictionary<Guid, Entity>> tables = new Dictionary<string, Dictionary<Guid, Entity>>();

        /// <summary>
        /// Loads an org's records from a JSON file: an array of objects, each with its logicalName, an optional id
        /// and its attributes.
        /// </summary>
        public static InMemoryOrganizationService Load(string path)
        {
            var service = new InMemoryOrganizationService();
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path)))
            {
                foreach (JsonElement item in document.RootElement.EnumerateArray())
                {
                    var record = new Entity(item.GetProperty("logicalName").GetString());
                    foreach (JsonProperty property in item.EnumerateObject())
                    {
                        if (property.Name == "id")
                            record.Id = property.Value.GetGuid();
                        else if (property.Name != "logicalName")
                            record[property.Name] = ToValue(property.Value);
                    }
                    service.Store(record);
                }
            }
            return service;
        }

        // A string that parses as a Guid is a Guid, a number an int, and {"logicalName", "id", "name"} a reference.
        private static object ToValue(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return Guid.TryParse(value.GetString(), out Guid id) ? id : (object)value.GetString();
                case JsonValueKind.Number:
                    return value.GetInt32();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Object:
                    return new EntityReference(value.GetProperty("logicalName").GetString(), value.GetProperty("id").GetGuid())
                    {
                        Name = value.TryGetProperty("name", out JsonElement name) ? name.GetString() : null
                    };
                case JsonValueKind.Null:
                    return null;
                default:
                    throw new NotSupportedException($"A JSON {value.ValueKind} is not a record value.");
            }
        }

        /// <summary>
        /// The userId is ignored and every caller gets this same service, unlike the real factory,
        /// which returns a service acting as that user.
        /// </summary>
        public IOrganizationService CreateOrganizationService(Guid? userId) => this;

        public Guid Create(Entity entity)
        {
            Entity record = Store(entity);
            Print("created", record);
            return record.Id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) => Copy(Find(entityName, id), columnSet);

        public void Update(Entity entity) => Write("updated", entity);

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only QueryExpression is accepted here, where the real service also takes
            // FetchExpression and QueryByAttribute.
            if (!(query is QueryExpression expression))
                throw new NotSupportedException($"A {query.GetType().Name} is not kept by this stand-in.");
            var found = new EntityCollection { EntityName = expression.EntityName };
            if (tables.TryGetValue(expression.EntityName, out Dictionary<Guid, Entity> table))
                found.Entities.AddRange(table.Values.Where(record => Matches(record, expression.Criteria)).Select(record => Copy(record, expression.ColumnSet)));
            return found;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case BulkDeleteRequest bulkDelete:
                    // The server runs the job later, on its own schedule; here it is only kept.
                    var job = new Entity("bulkdeleteoperation");
                    job["name"] = bulkDelete.JobName;
                    job["recurrencepattern"] = bulkDelete.RecurrencePattern;
                    job["startdatetime"] = bulkDelete.StartDateTime;
                    // The matches are found once, when the job is submitted, and nothing is ever
                    // deleted; the real server evaluates the query set each time the job runs.
                    job["matches"] = bulkDelete.QuerySet.SelectMany(query => RetrieveMultiple(query).Entities).Select(record => record.ToEntityReference()).ToArray();
                    job = Store(job);
                    Print("job kept", job);
                    var response = new BulkDeleteResponse();
                    response.Results["JobId"] = job.Id;
                    return response;
                case SendEmailRequest sendEmail:
                    // The email is only marked sent, with plain strings where the real service
                    // uses OptionSetValue.
                    Write("email sent", new Entity("email", sendEmail.EmailId) { ["statecode"] = "Completed", ["statuscode"] = "Sent" });
                    return new SendEmailResponse();
                default:
                    throw new NotSupportedException($"{request.GetType().Name} is not kept by this stand-in.");
            }
        }

        /// <summary>
        /// Delete, Associate and Disassociate throw here, where the real service performs them.
        /// </summary>
        public void Delete(string entityName, Guid id) => throw new NotSupportedException();

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) => throw new NotSupportedException();

        private Entity Store(Entity entity)
        {
            Entity record = Copy(entity, new ColumnSet(true));
            if (record.Id == Guid.Empty)
                record.Id = Guid.NewGuid();
            record[record.LogicalName + "id"] = record.Id;
            if (!tables.TryGetValue(record.LogicalName, out Dictionary<Guid, Entity> table))
                tables[record.LogicalName] = table = new Dictionary<Guid, Entity>();
            // An id that is already stored makes Dictionary.Add throw ArgumentException, unlike
            // the real service's FaultException.
            table.Add(record.Id, record);
            return record;
        }

        // Writes the given attributes into the stored record with that id.
        private void Write(string change, Entity entity)
        {
            Entity record = Find(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
                record[attribute.Key] = attribute.Value;
            Print(change, entity);
        }

        private Entity Find(string entityName, Guid id)
        {
            if (tables.TryGetValue(entityName, out Dictionary<Guid, Entity> table) && table.TryGetValue(id, out Entity record))
                return record;
            // A missing record throws KeyNotFoundException here; the real service throws a
            // FaultException with a message of this form.
            throw new KeyNotFoundException($"{entityName} With Id = {id} Does Not Exist");
        }

        private static Entity Copy(Entity record, ColumnSet columnSet)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (KeyValuePair<string, object> attribute in record.Attributes)
            {
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key))
                    copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }

        // Every Equal condition of the filter and of its nested filters must hold; a record without the attribute
        // meets none.
        private static bool Matches(Entity record, FilterExpression filter)
        {
            // Only And filters with single-value Equal conditions are kept; the real service takes
            // Or and many more operators.
            if (filter.FilterOperator != LogicalOperator.And)
                throw new NotSupportedException($"A filter with {filter.FilterOperator} is not kept by this stand-in.");
            return filter.Conditions.All(condition => Meets(record, condition)) && filter.Filters.All(nested => Matches(record, nested));
        }

        private static bool Meets(Entity record, ConditionExpression condition)
        {
            if (condition.Operator != ConditionOperator.Equal || condition.Values.Count != 1)
                throw new NotSupportedException($"A condition {condition.Operator} with {condition.Values.Count} values is not kept by this stand-in.");
            return record.Attributes.TryGetValue(condition.AttributeName, out object value) && Equals(value, condition.Values[0]);
        }

        private static void Print(string change, Entity record)
        {
            Console.WriteLine($"{change} {record.LogicalName} {record.Id}: "
                + string.Join(", ", record.Attributes.Select(attribute => $"{attribute.Key}={Format(attribute.Value)}")));
        }

        // References show as logicalname:id (name), activity parties by their partyid.
        private static string Format(object value)
        {
            switch (value)
            {
                case EntityReference reference:
                    return $"{reference.LogicalName}:{reference.Id}" + (reference.Name == null ? "" : $" ({reference.Name})");
                case Entity party:
                    return Format(party.GetAttributeValue<object>("partyid"));
                case string text:
                    return text;
                case IEnumerable items:
                    return "[" + string.Join(", ", items.Cast<object>().Select(Format)) + "]";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
