/*
 * Sends reminder emails only when the calling user holds one of two named roles and an active
 * record with a fixed product code exists. It reads a day count from the first date-information
 * record. It then loads open opportunities and gathers their distinct user owners. For each owner,
 * it builds an HTML table of that owner's opportunities whose estimated close date lies between
 * today and that many days ahead. If the table has rows, it creates an email from the caller to
 * the owner and sends it. After the emails, it creates a scheduler record when none exists. This
 * step needs only the role and product checks to pass, not a date-information record.
 */
using System;
using System.Activities;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using Microsoft.Crm.Sdk.Messages;
using System.Linq;
using System.Net;

namespace Microsoft.Crm.Sdk.Samples
{
    /// <summary>
    /// Workflow step that, for a user holding an admin role and with the product record active,
    /// emails each user who owns opportunities a table of their open opportunities whose estimated close date
    /// is within the configured number of days.
    /// </summary>
    public sealed class DateChecker : CodeActivity
    {

        /// <summary>
        /// Three checks run in order: role, product record, then date-information record. A failed
        /// check skips everything that depends on it.
        /// </summary>
        protected override void Execute(CodeActivityContext executionContext)
        {
            // Create the context
            IWorkflowContext context = executionContext.GetExtension<IWorkflowContext>();
            IOrganizationServiceFactory serviceFactory = executionContext.GetExtension<IOrganizationServiceFactory>();
            // The service acts as the caller. Role lookup, queries, email creation and sending all
            // use the caller's privileges, and the caller is also the email's sender.
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            // This flag starts false and the loop below only ever sets it to true, so one matching
            // role among many is enough.
            bool isAdminForThisSubscription = false;

            #region BUSINESSLOGIC
            #region "to check if the person running is admin and if admin then if productcode of CRM is equal to dynamiccrm-opportunity-reminder, then send relevant reminder email for the respective / each of the active opportunities with due date set as a part of reminder email alert"
            {
                // The link table returns one row per role assigned directly to the caller.
                QueryExpression qryUserRoles = new QueryExpression
                {
                    EntityName = "systemuserroles",

                    ColumnSet = new ColumnSet("systemuserid", "roleid"),
                    Criteria =
                    {
                        Conditions =
                        {
                        new ConditionExpression("systemuserid",ConditionOperator.Equal,context.UserId)
                        }
                    }
                };


                DataCollection<Entity> UserRoleCollection = service.RetrieveMultiple(qryUserRoles).Entities;

                if (UserRoleCollection.Count > 0)
                {
                    for (int i = 0; i < UserRoleCollection.Count; i++)
                    {
                        // The role id is read from the link row through its text form and parsed
                        // back into a Guid for the role lookup.
                        Guid defaultRoleId = new Guid(UserRoleCollection[i].Attributes["roleid"].ToString());

                        // This issues one extra query per assigned role. A user with five roles
                        // costs five more round trips.
                        QueryExpression queryDefaultRole = new QueryExpression
                        {
                            EntityName = "role",
                            ColumnSet = new ColumnSet("name", "roleid"),
                            Criteria =
                            {
                                Conditions =
                                {
                                    new ConditionExpression
                                    {
                                        AttributeName = "roleid",
                                        Operator = ConditionOperator.Equal,
                                        Values = {defaultRoleId}
                                    }
                                }
                            }
                        };

                        DataCollection<Entity> defaultRole = service.RetrieveMultiple(queryDefaultRole).Entities;
                        if (defaultRole.Count > 0)
                        {
                            if (defaultRole[0].Attributes.Contains("name"))//if user is in the admin role, to use admin role not other roles that are similarly named
                            {
                                // The comparison is exact and case-sensitive against two fixed
                                // role names. A role without a stored name never qualifies.
                                if (Convert.ToString(defaultRole[0].Attributes["name"]) == "System Administrator" || Convert.ToString(defaultRole[0].Attributes["name"]) == "BririTia Opportunity Reminder")
                                {
                                    isAdminForThisSubscription = true;
                                }
                            }

                        }
                    }
                }

            }
            if (isAdminForThisSubscription)
            {
                #region "to check if the crm product is dynamiccrm"
                // This flag is set only if a matching product record is found. While false, no
                // emails are sent and no scheduler record is created.
                bool isCRMFreeData = false;//to check if the free subscripton has been downloaded
                {
                    QueryExpression query = new QueryExpression
                    {
                        EntityName = "new_briritiafreedata", //free subscription entity logical name

                        ColumnSet = new ColumnSet("new_product", "new_isactive")
                    };

                    // Both conditions sit in the default filter and combine with And. A record
                    // must carry the product code and have its active flag set to true.
                    query.Criteria.Conditions.Add(new ConditionExpression("new_product", ConditionOperator.Equal, "dynamiccrm-opportunity-reminder"));//"dynamiccrm-opportunity-reminder" is a productcode
                    query.Criteria.Conditions.Add(new ConditionExpression("new_isactive", ConditionOperator.Equal, true));

                    DataCollection<Entity> bririTiaFreeData = service.RetrieveMultiple(query).Entities;
                    if (bririTiaFreeData.Count > 0)
                    {
                        isCRMFreeData = true;
                    }

                }
                #endregion

                if (isCRMFreeData)
                {

                    #region "get no of days from the date information entity (this is the no of days that the status stays unchanged and the opportunity still active (numdays)" //value is settable by the admin

                    // There is no filter or ordering, and only the first returned record supplies
                    // the day count.
                    QueryExpression qry = new QueryExpression
                    {
                        Distinct = false,
                        EntityName = "biz_dateinformation",

                        ColumnSet = new ColumnSet("biz_noofdays")
                    };
                    DataCollection<Entity> dateInformations = service.RetrieveMultiple(qry).Entities;
                    #endregion

                    if (dateInformations.Count > 0)
                    {
                        // The count is kept as text and converted to an integer again for every
                        // opportunity in the check below.
                        string numbOfDays = dateInformations[0].Attributes["biz_noofdays"].ToString();
                        #region "opportunity record" //to get opportunity record where the status is 'Open'

                        qry = new QueryExpression
                        {
                            Distinct = true,
                            EntityName = "opportunity",

                            ColumnSet = new ColumnSet("opportunityid", "estimatedclosedate", "statecode", "name", "ownerid")
                        };
                        qry.Criteria.Filters.Add(new FilterExpression
                        {
                            Conditions =
                            {
                                new ConditionExpression("statecode", ConditionOperator.Equal,"Open")
                            }
                        });
                        #endregion

                        // This single result set is scanned once per owner in the loop below.
                        DataCollection<Entity> opportunities = service.RetrieveMultiple(qry).Entities;

                        #region "getting all opportunity owned users in a list "
                        // Distinct compares the owner references themselves, so each owner gets a
                        // single email holding all of their matching opportunities. Only users are
                        // emailed; an opportunity owned by a team is skipped.
                        var owners = opportunities.Select(m => (EntityReference)m.Attributes["ownerid"]).Where(m => m.LogicalName == "systemuser").Distinct().ToList();
                        #endregion
                        // Each pass handles one distinct user owner and sends that owner at most
                        // one email.
                        for (int i = 0; i < owners.Count; i++)
                        {
                            #region "to send emails to the error collecting by looking thriugh the opportunity entities"

                            var ownerId = owners[i].Id;
                            // The empty string means no row has been added yet. The checks below
                            // use it to decide when to write the header, when to close the table
                            // and whether to email at all.
                            string opportunityTable = string.Empty;// to convert html to tablebased structure
                            if (opportunities.Count > 0)
                            {
                                for (int j = 0; j < opportunities.Count; j++)
                                {
                                    if (opportunities[j].Attributes["opportunityid"] != null || opportunities[j].Attributes["opportunityid"].ToString() != "undefined")
                                    {
                                        // Only opportunities owned by the current owner go into
                                        // this owner's table.
                                        if (((EntityReference)opportunities[j].Attributes["ownerid"]).Id == ownerId)
                                        {
                                            if (opportunities[j].Attributes.Contains("estimatedclosedate"))//if user has estimatedclosedate
                                            {
                                                // Whole calendar days from today to the close date:
                                                // a close date 3 days ahead gives -3, and one earlier
                                                // today gives 0, so both pass the check below.
                                                int noofdays = (DateTime.Now.Date - Convert.ToDateTime(opportunities[j].Attributes["estimatedclosedate"]).Date).Days;
                                                // With a day count of 7, a close date 3 days ahead
                                                // gives -3 and passes, and one 10 days ahead gives
                                                // -10 and fails because 10 exceeds 7. A close date
                                                // already past gives a positive value and fails.
                                                if (noofdays <= 0 && Math.Abs(noofdays) <= Convert.ToInt32(numbOfDays))
                                                {
                                                    if (opportunityTable == string.Empty)
                                                    {
                                                        // The first matching opportunity opens the table,
                                                        // writes the header and starts the first row. The
                                                        // name is HTML-encoded so any markup in it shows as
                                                        // text. The date is formatted as day/month/year.
                                                        opportunityTable = @"<table  style='width:auto; min-width:30%; max-width:60%; border-collapse: collapse; border:1px solid #ececec;'><thead><tr><th align='center' style='border:1px solid #ececec;'>Opportunity</th><th align='center' style='border:1px solid #ececec; width:62px;'>Due Date</th></tr></thead>" + "<tbody><tr><td style='padding: 0px 2px; border:1px solid #ececec;'>" + WebUtility.HtmlEncode(opportunities[j].Attributes["name"].ToString()) + "</td><td style='padding: 0px 2px; border:1px solid #ececec; width:68px;'>" + Convert.ToDateTime(opportunities[j].Attributes["estimatedclosedate"]).Date.ToString("dd/MM/yyyy") + "</td>";
                                                    }
                                                    else
                                                    {
                                                        // Each later match appends one complete row with the
                                                        // same encoding and date format.
                                                        opportunityTable = opportunityTable + "<tr><td style='padding: 0px 2px; border:1px solid #ececec;'>" + WebUtility.HtmlEncode(opportunities[j].Attributes["name"].ToString()) + "</td><td style='padding: 0px 2px; border:1px solid #ececec; width:68px;'>" + Convert.ToDateTime(opportunities[j].Attributes["estimatedclosedate"]).Date.ToString("dd/MM/yyyy") + "</td></tr>";
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                if (opportunityTable != string.Empty)
                                {
                                    // The closing tags are added only when at least one row was
                                    // written.
                                    opportunityTable = opportunityTable + "</tbody></table>";//closing the opportunity table
                                }
                            }
                            // An owner whose opportunities all fall outside the window, or lack a
                            // close date, gets no email.
                            if (opportunityTable != string.Empty)
                            {
                                // This looks up the caller's full name, not the owner's, for the
                                // signature line.
                                qry = new QueryExpression
                                {
                                    Distinct = true,

                                    EntityName = "systemuser",

                                    ColumnSet = new ColumnSet("fullname")
                                };
                                qry.Criteria.Filters.Add(new FilterExpression
                                {
                                    Conditions =
                                    {
                                        new ConditionExpression("systemuserid", ConditionOperator.Equal, context.UserId)
                                    }
                                });



                                DataCollection<Entity> usersDetails = service.RetrieveMultiple(qry).Entities;

                                // The recipient is the opportunity owner, given as a single
                                // activity party.
                                Entity[] party1 = new Entity[1];

                                party1[0] = new Entity("activityparty");

                                //Get the entity reference of the user to whom the email should be sent
                                party1[0]["partyid"] = new EntityReference("systemuser", ownerId);

                                // The sender is the calling user, given as a single activity
                                // party.
                                Entity[] party2 = new Entity[1];

                                party2[0] = new Entity("activityparty");

                                //Get the entity reference of the user from whom the email should be sent
                                party2[0]["partyid"] = new EntityReference("systemuser", context.UserId);

                                Entity email = new Entity("email");
                                email["subject"] = "Due date for your open opportunities";
                                // The greeting uses the display name carried on the owner
                                // reference. Both names are HTML-encoded because the body is HTML.
                                email["description"] = "<h3>Hi  " + WebUtility.HtmlEncode(owners[i].Name) + ", </h3>" + "<br/>This Email is Sent to Remind You about Your Open Opportunities." + "<br/><br/>" + opportunityTable + "<br/><br/>" + "Best Regards," + "<br/>" + WebUtility.HtmlEncode(Convert.ToString(usersDetails[0].Attributes["fullname"]));
                                email["to"] = party1;
                                email["from"] = party2;
                                email["actualdurationminutes"] = 1;

                                // The email is first stored as a record, because the send request
                                // needs its id.
                                Guid emailId = service.Create(email);

                                try
                                {

                                    SendEmailRequest sendEmailreq = new SendEmailRequest();

                                    sendEmailreq.EmailId = emailId;
                                    // With IssueSend set to true the platform actually delivers
                                    // the email. False would only mark it as sent.
                                    sendEmailreq.IssueSend = true;
                                    sendEmailreq.TrackingToken = "";

                                    service.Execute(sendEmailreq);
                                }
                                catch (Exception ex)
                                {
                                    // A send failure surfaces as the step's error message, keeping
                                    // the original exception as the inner exception.
                                    throw new InvalidPluginExecutionException(string.Format("Handling custom exception : {0}", ex.Message), ex);
                                }
                            }
                            #endregion
                        }
                    }
                    #region "creating the opportunity scheduler"//containing workflow for performing the bulk delete job

                    // This must equal the name the daily bulk-delete job filters on, so that the
                    // record created here is the one the job matches.
                    string opportunitySchedulerCommonName = "Opportunity Scheduler";
                    {
                        // There are no criteria, so this returns scheduler records of any name and
                        // is used only to check whether any exist.
                        qry = new QueryExpression
                        {
                            Distinct = false,
                            EntityName = "biz_opportunityscheduler",

                            ColumnSet = new ColumnSet("biz_opportunityschedulerid")
                        };
                        DataCollection<Entity> opportunityschedulers = service.RetrieveMultiple(qry).Entities;
                        // A record is created only when the table is empty. Any existing record,
                        // whatever its name, prevents creation.
                        if (opportunityschedulers.Count <= 0)
                        {
                            //creating the opportunity scheduler that the bulk delete job matches
                            Entity entityOpportunityScheduler = new Entity("biz_opportunityscheduler");
                            entityOpportunityScheduler["biz_name"] = opportunitySchedulerCommonName;//holder for the bulk delete job

                            service.Create(entityOpportunityScheduler);

                        }
                    }
                    #endregion
                }
            }
            #endregion
            #endregion
        }
    }
}
