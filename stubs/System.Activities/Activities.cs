// Stand-in for .NET Framework's workflow runtime (System.Activities), which neither .NET 10 nor Mono has and no
// served package provides. It holds only what the workflow steps and their host call: a code activity, its context
// with the host's extensions, and an invoker that runs one activity.
using System.Collections.Generic;
using System.Linq;

namespace System.Activities
{
    /// <summary>A unit of work that a workflow runs.</summary>
    public abstract class Activity
    {
        internal abstract void Run(CodeActivityContext context);
    }

    /// <summary>An activity whose work is the code of its <see cref="Execute"/>.</summary>
    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal override void Run(CodeActivityContext context) => Execute(context);
    }

    /// <summary>What a running code activity sees: the extensions its host handed to the invoker.</summary>
    public sealed class CodeActivityContext
    {
        private readonly IEnumerable<object> extensions;

        internal CodeActivityContext(IEnumerable<object> extensions) => this.extensions = extensions;

        /// <summary>The extension of type <typeparamref name="T"/>, or null when the host gave none.</summary>
        public T GetExtension<T>() where T : class => extensions.OfType<T>().FirstOrDefault();
    }

    /// <summary>The extensions a host hands to a workflow.</summary>
    public sealed class WorkflowInstanceExtensionManager
    {
        internal readonly List<object> Items = new List<object>();

        public void Add(object extension) => Items.Add(extension);
    }

    /// <summary>Runs one activity at once, on the calling thread.</summary>
    public sealed class WorkflowInvoker
    {
        private readonly Activity workflow;

        public WorkflowInvoker(Activity workflow) => this.workflow = workflow;

        public WorkflowInstanceExtensionManager Extensions { get; } = new WorkflowInstanceExtensionManager();

        public void Invoke() => workflow.Run(new CodeActivityContext(Extensions.Items));
    }
}
