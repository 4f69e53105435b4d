using System.ComponentModel;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using Quartz;
using Dalrazo.OpenId.Abstractions;

namespace Dalrazo.OpenId.Quartz
{
    /// <summary>
    /// Configuration Quartz
    /// </summary>
    /// <param name="provider"></param>
    /// <exception cref="ArgumentNullException"></exception>
    /// <exception cref="InvalidOperationException"></exception>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public sealed class OpenIdQuartzConfiguration(IServiceProvider provider) : IConfigureOptions<QuartzOptions>
    {
        private readonly IServiceProvider _provider = provider ?? throw new ArgumentNullException(nameof(provider));

        public void Configure(QuartzOptions options)
        {
            if (options is null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // The job is stored durably so it stays registered even when no trigger points at it.
            options.AddJob<OpenIdQuartzJob>(builder =>
            {
                builder
                    .StoreDurably()
                    .WithIdentity(OpenIdQuartzJob.Identity)
                    .WithDescription(Resources.ID8001);
            });

            options.AddTrigger(builder =>
            {
                builder
                    .ForJob(OpenIdQuartzJob.Identity)
                    .WithIdentity(Resources.ID8004, Resources.ID8005)
                    .WithDescription(Resources.ID8002)
                    .StartAt(DateBuilder.FutureDate(new Random().Next(1, 10), IntervalUnit.Minute))
                    .WithSimpleSchedule(builder => builder.WithIntervalInHours(1).RepeatForever());
            });
        }
    }
}
