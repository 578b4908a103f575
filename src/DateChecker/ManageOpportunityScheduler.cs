/*
 * Makes sure at least one scheduler record exists, then registers a recurring daily bulk-delete
 * job whose query matches scheduler records with a fixed name. The service runs as the calling
 * user. The code first reads every scheduler record and creates a named one only if there are
 * none. It then reads the date-information records and uses only the first. If that record's flag
 * is not the text "True", the job is submitted and the flag is written back. The job is submitted
 * before the flag is written, so a failed submit leaves the flag unset and the next run tries
 * again.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Crm.Sdk.Messages;
using System.Globalization;
using System.ServiceModel;
using Microsoft.Xrm.Sdk.Messages;

namespace DateChecker
{
    /// <summary>
    /// Workflow step. All of its work runs in Execute each time the step is invoked.
    /// </summary>
    public sealed class ManageOpportunityScheduler : CodeActivity
    {
        protected override void Execute(CodeActivityContext executionContext)
        {
            // Create the context
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            // The service below acts as context.UserId, so every query, create, update and
            // bulk-delete request uses that user's privileges.
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            // The record created below and the bulk-delete filter further down both use this text.
            // If only one of them were changed, the job's query would no longer match the created
            // record.
            string opportunitySchedulerCommonName = "Opportunity Scheduler";

            {
                // There are no criteria, so this returns scheduler records of any name and is used
                // only to test whether any exist.
                QueryExpression query1 = new QueryExpression
                {

                    Distinct = false,
                    EntityName = "biz_opportunityscheduler",//workflow scheduler

                    ColumnSet = new ColumnSet("biz_opportunityschedulerid","biz_name")
                };
                DataCollection<Entity> opportunitySchedulerEntities = service.RetrieveMultiple(query1).Entities;

                // A record is created only when the table is empty. An existing record with a
                // different name counts as present, so no record with the common name is added in
                // that case.
                if (opportunitySchedulerEntities.Count <= 0)
                {
                    //create if not already there
                    Entity entityOpportunityScheduler = new Entity("biz_opportunityscheduler");
                    entityOpportunityScheduler["biz_name"] = opportunitySchedulerCommonName;
                    service.Create(entityOpportunityScheduler);

                }
            }
            #region "set the days to run"
            {
                // There are no criteria or ordering. Only the first returned record is used, and
                // with several records which one comes first is not fixed.
                QueryExpression query1 = new QueryExpression
                {
                    Distinct = false,
                    EntityName = "biz_dateinformation",

                    ColumnSet = new ColumnSet("biz_dateinformationid", "biz_isworkflowupdated", "biz_name", "biz_noofdays")
                };

                DataCollection<Entity> dateinformations = service.RetrieveMultiple(query1).Entities;

                if (dateinformations.Count > 0)
                {
                    // The flag is compared as the text "True", which is the same text written back
                    // after the job is registered, so a second run does nothing; a record whose flag
                    // was never set registers the job.
                    if (dateinformations[0].Attributes.Contains("biz_isworkflowupdated") && dateinformations[0].Attributes["biz_isworkflowupdated"].ToString() == "True")
                    { }
                    else
                    {
                        // This id is kept so the same record can be re-read and flagged after the
                        // job is submitted.
                        Guid dateInformationGuid = Guid.Parse(dateinformations[0].Attributes["biz_dateinformationid"].ToString());
                        //recurrence will start immediately
                        string jobName = "Opportunity Bulk Delete";
                        int recIntervalDays = 1;
                        // With an interval of 1 this yields "FREQ=DAILY;INTERVAL=1;". The
                        // invariant culture keeps the number in plain digits.
                        string recurrencePattern = string.Format(CultureInfo.InvariantCulture, "FREQ=DAILY;INTERVAL={0};", recIntervalDays);
                        try
                        {
                            #region "bulk delete"
                            #region "generate query"

                            //define query to get bulk delete scheduler guid
                            QueryExpression query = new QueryExpression();
                            query.EntityName = "biz_opportunityscheduler";
                            query.ColumnSet = new ColumnSet("biz_name");
                            query.Criteria = new FilterExpression
                            {
                                Conditions =
                                    {
                                        new ConditionExpression
                                        {
                                            AttributeName = "biz_name",
                                            Operator = ConditionOperator.Equal,
                                            Values = { opportunitySchedulerCommonName }
                                        }
                                    }
                            };
                            #endregion


                            #region "for executing the process to be run on the set date"
                            // The job runs as the caller, starts at the host's local current time,
                            // and repeats by the pattern above. With notification turned off, no
                            // completion email goes to the listed recipient.
                            BulkDeleteRequest req = new BulkDeleteRequest
                            {
                                JobName = jobName,
                                QuerySet = new QueryExpression[] { query },
                                StartDateTime = System.DateTime.Now,
                                RecurrencePattern = recurrencePattern,//the above query will be checked everyday
                                SendEmailNotification = false,
                                ToRecipients = new Guid[] { context.UserId },
                                CCRecipients = new Guid[0]
                            };
                            service.Execute(req);

                            #endregion

                            #region "update the date and isworkflowupdated"
                            // Only the flag column is fetched, so the update sends back just that
                            // attribute with the record's id.
                            ColumnSet columns = new ColumnSet("biz_isworkflowupdated");
                            Entity entityInformation = service.Retrieve("biz_dateinformation", dateInformationGuid, columns);
                            entityInformation["biz_isworkflowupdated"] = "True";

                            service.Update(entityInformation);
                            #endregion
                            #endregion

                        }
                        catch (Exception ex)
                        {
                            // Any failure in submitting the job or writing the flag surfaces as
                            // the step's error message, with the original exception kept as the
                            // inner exception.
                            throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                        }
                    }

                }
            }
            #endregion

        }
    }
}
