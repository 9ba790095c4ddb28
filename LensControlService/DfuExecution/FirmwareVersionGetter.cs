/*
 * Fetches firmware release data for a lens product through the GraphQL query service and flattens
 * the nested responses into FirmwareInfo or SteppedFirmwareInfo objects. Each public method makes
 * one query under its own 30-second cancellation timer and logs at debug level before and after
 * it. Fields are copied out through null-conditional chains, so a missing branch of the response
 * becomes null values rather than an exception. The stepped queries yield one target build plus
 * the list of versions to pass through, the listing query yields every release plus the
 * AvailableProductSoftware version, and the direct lookup yields the first matching release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.Utilities;

using Microsoft.Extensions.Logging;

namespace LensControlService.DfuExecution
{
    public class FirmwareVersionGetter : IFirmwareVersionGetter
    {
        private readonly ILogger<FirmwareVersionGetter> logger;
        private readonly IGraphQlQuery graphQlQuery;

        /// <summary>
        /// Sets no dependencies; every method dereferences logger and graphQlQuery, so only
        /// instances built with the two-argument constructor can run them.
        /// </summary>
        public FirmwareVersionGetter() { }

        public FirmwareVersionGetter(ILogger<FirmwareVersionGetter> logger, IGraphQlQuery graphQlQuery)
        {
            this.logger = logger;
            this.graphQlQuery = graphQlQuery;
        }

        /// <summary>
        /// Runs the stepped query from currentFirmwareVersion with an empty string as the target
        /// version. A null, empty or whitespace product id is rejected before any query is sent.
        /// </summary>
        public async Task<SteppedFirmwareInfo> TryGetNewerSteppedFirmwareVersion(string lensProductId, string currentFirmwareVersion)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Asking for firmware versions for Lens product id: {LensProductId}", lensProductId);
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Asking for stepped firmware versions for pid: {LensProductId}", lensProductId);
            }

            using CancellationTokenSource cancellation = new CancellationTokenSource();
            // Any exception, whether the ArgumentNullException for a blank id or a failure or
            // cancellation raised by the query, is logged with the product id and rethrown
            // unchanged.
            try
            {
                if (string.IsNullOrWhiteSpace(lensProductId))
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("Skipping firmware update check (no valid Lens product ID supplied)");
                    }

                    throw new ArgumentNullException(nameof(lensProductId));
                }

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Asking for newest firmware version for Lens product id: {LensProductId}", lensProductId);
                }

                // The timer starts only after validation, so the 30 seconds cover just the query
                // call.
                cancellation.CancelAfter(TimeSpan.FromSeconds(30));
                FirmwareResponse firmwareResponse = await graphQlQuery.GetSteppedFirmwareInfoAsync(lensProductId, currentFirmwareVersion, string.Empty, cancellation.Token);
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Got newest firmware version for Lens product id: {LensProductId}", lensProductId);
                }

                // Each missing level of the response yields null for the fields below it.
                // ReleaseNotes becomes an empty string only when Rules is null or productBuild is
                // null; a present Rules with null ReleaseNotes still gives null.
                var productBuild = firmwareResponse?.GetSteppedProductSoftwareByDeviceId?.ProductSoftware?.ProductBuild;
                return new SteppedFirmwareInfo()
                {
                    Id = firmwareResponse?.GetSteppedProductSoftwareByDeviceId?.ProductSoftware?.Id,
                    Version = productBuild?.Version,
                    Url = productBuild?.ArchiveUrl,
                    ReleaseNotes = productBuild?.Rules == null ? string.Empty : productBuild?.Rules?.ReleaseNotes,
                    SteppedVersionList = firmwareResponse?.GetSteppedProductSoftwareByDeviceId?.SteppedUpgradeVersionList
                };


            }
            catch (Exception e)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError(e, "Error asking for newest firmware version for Lens product id: {LensProductId}", lensProductId);
                }

                throw; // we don't expect this scenario to be handled, so just let the error happen.
            }
        }

        /// <summary>
        /// Returns every release edge mapped to FirmwareInfo in response order, paired with the
        /// AvailableProductSoftware version, which is null if any step of its path is missing.
        /// </summary>
        public async Task<(List<FirmwareInfo> availableFirmwareVersions, string versionOfProductSoftware)> GetAvailableFirmwareVersions(string lensProductId)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"Asking for firmware versions for Lens product id: {lensProductId}");
            }

            using CancellationTokenSource cancellation = new CancellationTokenSource();
            cancellation.CancelAfter(TimeSpan.FromSeconds(30));
            FirmwareResponse firmwareResponse = await graphQlQuery.GetAllFirmwareVersionsAsync(lensProductId, cancellation.Token);
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"Got list of firmware versions for Lens product id: {lensProductId}");
            }

            return (firmwareResponse.HardwareProduct.SoftwareReleases.Edges.Select(e => new FirmwareInfo()
            {
                Id = e.Node?.Id,
                Version = e.Node?.Version,
                Url = e.Node?.ProductBuild?.ArchiveUrl,
                ReleaseNotes = e.Node?.ProductBuild?.Rules == null ? string.Empty : e.Node.ProductBuild.Rules.ReleaseNotes
            }).ToList(), firmwareResponse?.HardwareProduct?.AvailableProductSoftware?.Version);
        }

        /// <summary>
        /// isDirectVersionLookup chooses between looking up firmwareVersion itself and the stepped
        /// query from firmwareVersion to targetVersion; targetVersion is not used on the direct
        /// path.
        /// </summary>
        public async Task<SteppedFirmwareInfo> GetFirmwareInfoByVersion(string lensProductId, string firmwareVersion, string targetVersion, bool isDirectVersionLookup = false)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Asking for firmware versions for Lens product id: {LensProductId}", lensProductId);
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Asking for stepped firmware versions for pid: {LensProductId}", lensProductId);
            }

            using CancellationTokenSource cancellation = new CancellationTokenSource();
            cancellation.CancelAfter(TimeSpan.FromSeconds(30));
            FirmwareResponse firmwareResponse;
            if (isDirectVersionLookup)
            {
                firmwareResponse = await graphQlQuery.GetFirmwareInfoByVersionAsync(lensProductId, firmwareVersion, cancellation.Token);
                
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"Got list of firmware versions for Lens product id: {lensProductId}");
                }
                // Only the first release edge is kept, and null is returned when there are no
                // edges; SteppedVersionList stays unset on this path.
                var productBuild2 = firmwareResponse.HardwareProduct.SoftwareReleases.Edges.Select(e => new SteppedFirmwareInfo()
                {
                    Id = e.Node?.Id,
                    Version = e.Node?.Version,
                    Url = e.Node?.ProductBuild?.ArchiveUrl,
                    ReleaseNotes = e.Node?.ProductBuild?.Rules == null ? string.Empty : e.Node.ProductBuild.Rules.ReleaseNotes
                }).FirstOrDefault();
                return productBuild2;
            }
            else
            {
                // Leads into the same mapping as TryGetNewerSteppedFirmwareVersion, but without
                // its blank-id check or exception logging.
                firmwareResponse = await graphQlQuery.GetSteppedFirmwareInfoAsync(lensProductId, firmwareVersion, targetVersion, cancellation.Token);
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Got list of firmware versions needed to step through, and product build for pid: {LensProductId}", lensProductId);
            }
            var productBuild = firmwareResponse.GetSteppedProductSoftwareByDeviceId?.ProductSoftware?.ProductBuild;
            return new SteppedFirmwareInfo()
            {
                Id = firmwareResponse.GetSteppedProductSoftwareByDeviceId?.ProductSoftware?.Id,
                Version = productBuild?.Version,
                Url = productBuild?.ArchiveUrl,
                ReleaseNotes = productBuild?.Rules == null ? string.Empty : productBuild?.Rules?.ReleaseNotes,
                SteppedVersionList = firmwareResponse?.GetSteppedProductSoftwareByDeviceId?.SteppedUpgradeVersionList
            };
        }
    }
}
