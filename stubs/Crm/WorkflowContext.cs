// Stand-in for the CRM server: the context its workflow runtime hands a step. The steps read only the running
// user's id; every other member is the server's and is not kept here.
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace Crm
{
    public sealed class WorkflowContext : IWorkflowContext
    {
        public WorkflowContext(Guid userId) => UserId = userId;

        public Guid UserId { get; }

        /// <summary>
        /// Every member but UserId throws NotSupportedException, where the server's context returns
        /// a value for each, so a step that reads any other member fails under this stub.
        /// </summary>
        public string StageName => throw new NotSupportedException();
        public int WorkflowCategory => throw new NotSupportedException();
        public int WorkflowMode => throw new NotSupportedException();
        public IWorkflowContext ParentContext => throw new NotSupportedException();
        public int Mode => throw new NotSupportedException();
        public int IsolationMode => throw new NotSupportedException();
        public int Depth => throw new NotSupportedException();
        public string MessageName => throw new NotSupportedException();
        public string PrimaryEntityName => throw new NotSupportedException();
        public Guid? RequestId => throw new NotSupportedException();
        public string SecondaryEntityName => throw new NotSupportedException();
        public ParameterCollection InputParameters => throw new NotSupportedException();
        public ParameterCollection OutputParameters => throw new NotSupportedException();
        public ParameterCollection SharedVariables => throw new NotSupportedException();
        public Guid InitiatingUserId => throw new NotSupportedException();
        public Guid BusinessUnitId => throw new NotSupportedException();
        public Guid OrganizationId => throw new NotSupportedException();
        public string OrganizationName => throw new NotSupportedException();
        public Guid PrimaryEntityId => throw new NotSupportedException();
        public EntityImageCollection PreEntityImages => throw new NotSupportedException();
        public EntityImageCollection PostEntityImages => throw new NotSupportedException();
        public EntityReference OwningExtension => throw new NotSupportedException();
        public Guid CorrelationId => throw new NotSupportedException();
        public bool IsExecutingOffline => throw new NotSupportedException();
        public bool IsOfflinePlayback => throw new NotSupportedException();
        public bool IsInTransaction => throw new NotSupportedException();
        public Guid OperationId => throw new NotSupportedException();
        public DateTime OperationCreatedOn => throw new NotSupportedException();
    }
}
