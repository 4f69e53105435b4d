/*
 * Registers OpenIdQuartzJob with a Quartz builder, along with a trigger that first fires a few
 * minutes after startup and then runs every hour.
 */
using System.ComponentModel;
using Microsoft.Extensions.Options;
using OpenIddict.Abstractions;
using Quartz;
using Dalrazo.OpenId.OpenIddict.Abstractions;

namespace Dalrazo.OpenId.OpenIddict.Quartz
{
    /// <summary>
    /// Configuration Quartz: adds the job and its trigger to the Quartz builder (Quartz 4 keeps
    /// jobs and triggers in the builder, not in QuartzOptions).
    /// </summary>
    /// <exception cref="ArgumentNullException"></exception>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public sealed class OpenIdQuartzConfiguration
    {
        public void Configure(IQuartzBuilder options)
        {
            if (options is null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // StoreDurably keeps the job registered even when no trigger points at it.
            options.AddJob<OpenIdQuartzJob>(builder =>
            {
                builder
                    .StoreDurably()
                    .WithIdentity(OpenIdQuartzJob.Identity)
                    .WithDescription(Resources.ID8001);
            });

            options.AddTrigger(builder =>
            {
                // The trigger shares the ID8005 group with the job key. Next(1, 10) yields 1 to 9,
                // so a draw of 7 starts it at UtcNow plus 7 minutes, and it then repeats hourly
                // forever.
                builder
                    .ForJob(OpenIdQuartzJob.Identity)
                    .WithIdentity(Resources.ID8004, Resources.ID8005)
                    .WithDescription(Resources.ID8002)
                    .StartAt(DateTimeOffset.UtcNow.AddMinutes(new Random().Next(1, 10)))
                    .WithSimpleSchedule(builder => builder.WithInterval(TimeSpan.FromHours(1)).RepeatForever());
            });
        }
    }
}
