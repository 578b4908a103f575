// The start: does the CRM server's part for the workflow steps, and no more. It loads an org's records into the
// in-memory stand-in, makes the workflow context for the running user, and runs each named step in order through
// WorkflowInvoker with the context and the service factory as its extensions.
using System;
using System.Activities;
using Crm;

if (args.Length < 3 || !Guid.TryParse(args[1], out Guid userId))
{
    Console.Error.WriteLine("usage: RunWorkflow <records.json> <user id> <step>...  (steps: ManageOpportunityScheduler, DateChecker)");
    return 2;
}

InMemoryOrganizationService service = InMemoryOrganizationService.Load(args[0]);
var context = new WorkflowContext(userId);
for (int i = 2; i < args.Length; i++)
{
    Activity step = args[i] switch
    {
        "ManageOpportunityScheduler" => new DateChecker.ManageOpportunityScheduler(),
        "DateChecker" => new Microsoft.Crm.Sdk.Samples.DateChecker(),
        _ => null
    };
    if (step == null)
    {
        Console.Error.WriteLine($"unknown step: {args[i]}");
        return 2;
    }
    var invoker = new WorkflowInvoker(step);
    invoker.Extensions.Add(context);
    invoker.Extensions.Add(service);
    try
    {
        invoker.Invoke();
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine($"{args[i]} failed: {ex.Message}");
        return 1;
    }
}
return 0;
