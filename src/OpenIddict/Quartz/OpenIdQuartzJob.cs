using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using OpenIddict.Quartz;
using Quartz;
using Dalrazo.OpenId.OpenIddict.Abstractions;
using Dalrazo.OpenId.OpenIddict.Abstractions.Managers;

namespace Dalrazo.OpenId.OpenIddict.Quartz
{
    /// <summary>
    /// Quartz will not run two executions of this job key at the same time, so an hourly run that
    /// overlaps a slow one waits.
    /// </summary>
    [DisallowConcurrentExecution]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public sealed class OpenIdQuartzJob : IJob
    {
        private readonly IOptionsMonitor<OpenIdQuartzOptions> _openIdOptions;
        private readonly IOptionsMonitor<OpenIddictQuartzOptions> _openIddictOptions;
        private readonly IServiceProvider _provider;
        private readonly OpenIddictQuartzJob _innerJob;

        /// <summary>
        /// Get the job id.
        /// </summary>
        public static JobKey Identity { get; } = new JobKey(Resources.ID8003, Resources.ID8005);

        /// <exception cref="InvalidOperationException"></exception>
        public OpenIdQuartzJob()
        {
            // The parameterless constructor exists only to fail loudly if Quartz creates the job
            // without dependency injection.
            throw new InvalidOperationException(Resources.ID0082);
        }

        public OpenIdQuartzJob(
            IOptionsMonitor<OpenIdQuartzOptions> openIdOptions,
            IOptionsMonitor<OpenIddictQuartzOptions> openIddictOptions,
            IServiceProvider provider)
        {
            _openIdOptions = openIdOptions ?? throw new ArgumentNullException(nameof(openIdOptions));
            _openIddictOptions = openIddictOptions ?? throw new ArgumentNullException(nameof(openIddictOptions));
            _provider = provider ?? throw new ArgumentNullException(nameof(provider));
            // Pruning of the standard entities is handed to the library's own job, built from the
            // same options and provider.
            _innerJob = new OpenIddictQuartzJob(openIddictOptions, provider);
        }

        public async ValueTask Execute(IJobExecutionContext context, CancellationToken cancellationToken = default)
        {
            // Create a new list to store the unhandled exceptions that may occur
            // when trying to prune the different OpenIddict entities.
            var exceptions = new List<Exception>();

            // Create a scope, as many of the services used by the pruning
            // expose scoped dependencies.
            using var scope = _provider.CreateScope();

            try
            {
                // Any failure from the inner job is caught and collected rather than thrown at
                // once. This keeps room for further pruning steps to run before everything is
                // rethrown together.
                await _innerJob.Execute(context, cancellationToken);
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }

            // Sessions are pruned here, as the session options of OpenIdQuartzOptions say.
            var options = _openIdOptions.CurrentValue;
            if (!options.DisableSessionPruning)
            {
                try
                {
                    await scope.ServiceProvider.GetRequiredService<IOpenIdSessionManager>()
                        .PruneAsync(DateTimeOffset.UtcNow - options.MinimumSessionLifespan, cancellationToken);
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }

            // Collect the failures that occurred during the principal pruning method.
            if (exceptions.Count > 0)
            {
                // The failures are rethrown as one AggregateException so Quartz still sees the run
                // as failed.
                throw new AggregateException(exceptions);
            }
        }
    }
}
