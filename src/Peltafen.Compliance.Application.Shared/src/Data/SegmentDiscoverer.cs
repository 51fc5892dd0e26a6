using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Dependency;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents the <see cref="ISegmentProvider"/> discoverer.
    /// </summary>
    public sealed class SegmentDiscoverer
    {

        /// <summary>
        /// Determines whether a <see cref="Segment"/> with either the <paramref name="name"/> or the specified <paramref name="displayName" /> (ignoring case) exists.
        /// </summary>
        /// <returns>True if a segment with the specified name exists, otherwise false.</returns>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="name">The name of the segment</param>
        /// <param name="displayName">The display name of the segment</param>
        public async Task<bool> ExistsSegmentWithNameOrDisplayNameAsync(int? tenantId, string name, string displayName)
        {
            // Blank or whitespace-only names are rejected before any provider is resolved.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Argument name is null or empty!");

            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Argument displayName is null or empty!");

            // Providers are resolved fresh on each call and released in the finally block, so an
            // early return or a provider exception still releases them.
            var providers = IocManager.Instance.ResolveAll<ISegmentProvider>();
            try
            {
                foreach (var segmentProvider in providers)
                {
                    // Providers are queried in registration order and each one's full segment list
                    // is awaited before moving on.
                    var segments = await segmentProvider.GetSegmentsAsync(tenantId);

                    foreach (var segment in segments)
                    {
                        // Names are compared ordinally and case-sensitively, while display names
                        // ignore case; a match on either one returns true.
                        if (string.Equals(segment.Name, name) || string.Equals(segment.DisplayName, displayName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                return false;
            }
            finally
            {
                // Release runs in reverse resolution order.
                for (var i = providers.Length - 1; i >= 0; i--)
                {
                    IocManager.Instance.Release(providers[i]);
                }
            }
        }

        /// <summary>
        /// Finds <see cref="Segment"/>.
        /// </summary>
        /// <returns>The <see cref="Segment"/> if found, null otherwise.</returns>
        /// <param name="tenantId">Tenant Id</param>
        /// <param name="name">The name of the segment.</param>
        public async Task<Segment> FindAsync(int? tenantId, string name)
        {
            // A blank name is rejected, so providers are never asked for an empty segment.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Argument name is null or empty!");

            var providers = IocManager.Instance.ResolveAll<ISegmentProvider>();
            try
            {
                foreach (var segmentProvider in providers)
                {
                    // The first provider that returns a non-null segment wins and later providers
                    // are not queried.
                    var segment = await segmentProvider.GetSegmentAsync(tenantId, name);

                    if (segment != null)
                    {
                        return segment;
                    }
                }

                return null;
            }
            finally
            {
                for (var i = providers.Length - 1; i >= 0; i--)
                {
                    IocManager.Instance.Release(providers[i]);
                }
            }
        }

        /// <summary>
        /// Discovers <see cref="Segment"/> from the currently registered providers.
        /// </summary>
        /// <returns>An array of <see cref="Segment"/>.</returns>
        /// <param name="tenantId">Tenant Id</param>
        public async Task<Segment[]> GetSegmentsAsync(int? tenantId)
        {
            // The capacity of 1024 is only a preallocation hint and does not cap the result.
            var segments = new List<Segment>(1024);

            var providers = IocManager.Instance.ResolveAll<ISegmentProvider>();
            try
            {
                foreach (var segmentProvider in providers)
                {
                    foreach (var segment in await segmentProvider.GetSegmentsAsync(tenantId))
                    {
                        // Duplicate names keep the segment from the earliest provider. The check
                        // scans the list, so cost grows quadratically with the segment count.
                        if (!segments.Any(x => x.Name == segment.Name))
                            segments.Add(segment);
                    }
                }
            }
            finally
            {
                for (var i = providers.Length - 1; i >= 0; i--)
                {
                    IocManager.Instance.Release(providers[i]);
                }
            }

            return segments.ToArray();
        }
    }
}
