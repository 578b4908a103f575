/*
 * Tests the two workflow steps against the in-memory service: each test seeds records with Create,
 * runs a step through Run, then reads every stored record back with All. The setup tests expect
 * ManageOpportunityScheduler to leave one holder record, one daily bulk-delete job and a set flag,
 * even when it runs twice. The reminder tests expect DateChecker to email each owner their own due
 * open opportunities, HTML-encoded, and to do nothing unless the running user has a listed role
 * and an active subscription.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using Crm;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace DateChecker.Tests
{
    public class WorkflowStepTests
    {
        /// <summary>
        /// The name the holder record is expected to get; the bulk-delete job is expected to match
        /// holders by this name.
        /// </summary>
        private const string HolderName = "Opportunity Scheduler";

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test starts with an
        /// empty store and a new setupUserId.
        /// </summary>
        private readonly InMemoryOrganizationService service = new InMemoryOrganizationService();
        private readonly Guid setupUserId = Guid.NewGuid();

        // Runs a step as examples/RunWorkflow does: through WorkflowInvoker, with the context and the factory.
        private void Run(Activity step, Guid userId)
        {
            // Each Run gets a new context but the same service, so a second run sees what the
            // first one stored.
            var invoker = new WorkflowInvoker(step);
            invoker.Extensions.Add(new WorkflowContext(userId));
            invoker.Extensions.Add(service);
            invoker.Invoke();
        }

        /// <summary>
        /// A logical name with no stored records gives an empty list, because RetrieveMultiple
        /// returns an empty collection when there is no table.
        /// </summary>
        private List<Entity> All(string entityName) =>
            service.RetrieveMultiple(new QueryExpression(entityName) { ColumnSet = new ColumnSet(true) }).Entities.ToList();

        /// <summary>
        /// The flag is stored as the string "False"; the setup test expects the string "True" after
        /// a run.
        /// </summary>
        private void AddDateInformation() =>
            service.Create(new Entity("biz_dateinformation") { ["biz_noofdays"] = 7, ["biz_isworkflowupdated"] = "False" });

        private Guid AddUserWithRole(string fullName, string roleName)
        {
            Guid userId = service.Create(new Entity("systemuser") { ["fullname"] = fullName });
            Guid roleId = service.Create(new Entity("role") { ["name"] = roleName });
            service.Create(new Entity("systemuserroles") { ["systemuserid"] = userId, ["roleid"] = roleId });
            return userId;
        }

        private void AddSubscription(string product, bool isActive) =>
            service.Create(new Entity("new_briritiafreedata") { ["new_product"] = product, ["new_isactive"] = isActive });

        /// <summary>
        /// The close date is today plus daysAhead, so 0 is today, 7 is a week ahead and -1 is
        /// yesterday.
        /// </summary>
        private void AddOpportunity(string name, EntityReference owner, int daysAhead, string state = "Open") =>
            service.Create(new Entity("opportunity")
            {
                ["name"] = name,
                ["statecode"] = state,
                ["estimatedclosedate"] = DateTime.Today.AddDays(daysAhead),
                ["ownerid"] = owner
            });

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SetupCreatesTheHolderKeepsOneDailyJobForItAndSetsTheFlag(bool flagWritten)
        {
            // In the false case the flag attribute is absent, and the test still expects it to
            // read "True" afterwards.
            if (flagWritten)
                AddDateInformation();
            else
                service.Create(new Entity("biz_dateinformation") { ["biz_noofdays"] = 7 });

            Run(new ManageOpportunityScheduler(), setupUserId);
            // A second run is expected to add neither a holder nor a job, which the Assert.Single
            // calls below check.
            Run(new ManageOpportunityScheduler(), setupUserId);

            Entity holder = Assert.Single(All("biz_opportunityscheduler"));
            Assert.Equal(HolderName, holder["biz_name"]);
            Entity job = Assert.Single(All("bulkdeleteoperation"));
            Assert.Equal("Opportunity Bulk Delete", job["name"]);
            Assert.Equal("FREQ=DAILY;INTERVAL=1;", job["recurrencepattern"]);
            // Matches are captured when the job is stored, so this passes only if the holder
            // exists before the job is submitted.
            Assert.Equal(new[] { holder.ToEntityReference() }, (EntityReference[])job["matches"]);
            Assert.Equal("True", Assert.Single(All("biz_dateinformation"))["biz_isworkflowupdated"]);
        }

        [Fact]
        public void SetupLeavesAnExistingHolderAndTheJobMatchesOnlyTheCommonName()
        {
            service.Create(new Entity("biz_opportunityscheduler") { ["biz_name"] = "Another holder" });
            AddDateInformation();

            Run(new ManageOpportunityScheduler(), setupUserId);

            Assert.Equal("Another holder", Assert.Single(All("biz_opportunityscheduler"))["biz_name"]);
            // No record is named HolderName, because the existing holder has another name and no
            // new holder is made, so the job matches nothing.
            Assert.Empty((EntityReference[])Assert.Single(All("bulkdeleteoperation"))["matches"]);
        }

        [Fact]
        public void SetupKeepsNoJobWithoutDateInformation()
        {
            Run(new ManageOpportunityScheduler(), setupUserId);

            Assert.Single(All("biz_opportunityscheduler"));
            Assert.Empty(All("bulkdeleteoperation"));
        }

        [Fact]
        public void ReminderEmailsEachOwnerOneTableOfTheirOpenOpportunitiesDueWithinTheDays()
        {
            // The angle brackets in the name check that the signature is HTML-encoded, as expected
            // at the end of every email.
            Guid runningUser = AddUserWithRole("Ada <Admin>", "System Administrator");
            AddSubscription("dynamiccrm-opportunity-reminder", true);
            AddDateInformation();
            var blake = new EntityReference("systemuser", Guid.NewGuid()) { Name = "Blake & Co" };
            var casey = new EntityReference("systemuser", Guid.NewGuid()) { Name = "Casey" };
            // With biz_noofdays 7, the expected result keeps days 0 and 7 and drops 8, -1 and Won.
            // It also drops the team-owned deal, since only two emails, one to Blake and one to
            // Casey, are expected.
            AddOpportunity("Blake <today>", blake, 0);
            AddOpportunity("Harbor <renewal>", blake, 7);
            AddOpportunity("Blake later", blake, 8);
            AddOpportunity("Blake yesterday", blake, -1);
            AddOpportunity("Blake won", blake, 1, state: "Won");
            AddOpportunity("Casey soon", casey, 2);
            AddOpportunity("Team deal", new EntityReference("team", Guid.NewGuid()) { Name = "Sales team" }, 1);

            Run(new Microsoft.Crm.Sdk.Samples.DateChecker(), runningUser);

            List<Entity> emails = All("email");
            Assert.Equal(2, emails.Count);
            Entity toBlake = emails.Single(email => Recipient(email, "to").Id == blake.Id);
            Entity toCasey = emails.Single(email => Recipient(email, "to").Id == casey.Id);
            string blakeBody = (string)toBlake["description"];
            // The expected greeting has two spaces before the encoded owner name.
            Assert.Contains("Hi  Blake &amp; Co", blakeBody);
            Assert.Contains("Harbor &lt;renewal&gt;", blakeBody);
            Assert.Contains("Blake &lt;today&gt;", blakeBody);
            Assert.DoesNotContain("Blake later", blakeBody);
            Assert.DoesNotContain("Blake yesterday", blakeBody);
            Assert.DoesNotContain("Blake won", blakeBody);
            Assert.DoesNotContain("Casey", blakeBody);
            Assert.Contains("Casey soon", (string)toCasey["description"]);
            Assert.DoesNotContain("Harbor", (string)toCasey["description"]);
            Assert.All(emails, email =>
            {
                Assert.Equal(runningUser, Recipient(email, "from").Id);
                Assert.EndsWith("Best Regards,<br/>Ada &lt;Admin&gt;", (string)email["description"]);
                // "Sent" is set only by the service's SendEmailRequest handling, so this shows
                // each email was sent and not only created.
                Assert.Equal("Sent", email["statuscode"]);
            });

            // DateChecker is expected to create the holder as well, and a second run must not add
            // another.
            Assert.Equal(HolderName, Assert.Single(All("biz_opportunityscheduler"))["biz_name"]);
            Run(new Microsoft.Crm.Sdk.Samples.DateChecker(), runningUser);
            Assert.Single(All("biz_opportunityscheduler"));
        }

        /// <summary>
        /// The to and from fields are stored as arrays of activity-party entities; Single throws
        /// unless there is exactly one party.
        /// </summary>
        private static EntityReference Recipient(Entity email, string party) =>
            (EntityReference)((Entity[])email[party]).Single()["partyid"];

        /// <summary>
        /// The cases are: no subscription, an inactive subscription, an active subscription for
        /// another product, and the right product with a role that is not on the list.
        /// </summary>
        public static TheoryData<string, string, bool> Refusals => new TheoryData<string, string, bool>
        {
            { "System Administrator", null, false },
            { "System Administrator", "dynamiccrm-opportunity-reminder", false },
            { "System Administrator", "another-product", true },
            { "Salesperson", "dynamiccrm-opportunity-reminder", true },
        };

        [Theory]
        [MemberData(nameof(Refusals))]
        public void ReminderSendsNothingWithoutAnActiveSubscriptionOrOneOfTheRoles(string role, string product, bool isActive)
        {
            Guid runningUser = AddUserWithRole("Ada", role);
            if (product != null)
                AddSubscription(product, isActive);
            AddDateInformation();
            AddOpportunity("Due soon", new EntityReference("systemuser", runningUser) { Name = "Ada" }, 1);

            Run(new Microsoft.Crm.Sdk.Samples.DateChecker(), runningUser);

            Assert.Empty(All("email"));
            // A refused run is expected to create no holder either.
            Assert.Empty(All("biz_opportunityscheduler"));
        }
    }
}
