/*
 * Answers the GraphQL query interface without a network, serving firmware questions from the local
 * product catalog on disk. Each firmware lookup calls ReadAllFirmwareAvailable again, looks the
 * pid up case-insensitively, and wraps the single entry found into response objects shaped like
 * cloud responses. Every other operation logs a warning and yields null or, for invitations, a
 * result carrying the error text. Matched-firmware lookups throw when nothing matches, while the
 * other firmware lookups return null.
 */
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ClientCredentialsFromTenantTokenModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.ExchangePublicKeyModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredDeviceModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceForTenantModel;
using LensControlService.CloudConnectivity.GraphQl.DataModel.RegisteredEndUserDeviceModel;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

public class LocalProductCatalogQuery : IGraphQlQuery
{
	private readonly ILogger<LocalProductCatalogQuery> logger;
	private readonly ILocalProductCatalogReader localProductCatalogReader;
	public event Action<string> QueryFailed;

	public LocalProductCatalogQuery(ILogger<LocalProductCatalogQuery> logger, ILocalProductCatalogReader localProductCatalogReader)
	{
		this.logger = logger;
		this.localProductCatalogReader = localProductCatalogReader;
	}

	/// <summary>
	/// Logs only when Warning is enabled and completes synchronously with null, so callers must
	/// treat null as "not available". The other network-only members below behave the same way.
	/// </summary>
	public async Task<CallDurationResponse> GetCallUsageAsync(string jwt, string tenantId, DateTime timeStart, DateTime timeEnd, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, reading call usage is not available");
		}

		return null;
	}

	/// <summary>
	/// The catalog holds at most one entry per pid, so "newest" and "all versions" both return that
	/// same single entry, or null when the pid has no folder.
	/// </summary>
	public async Task<FirmwareResponse> GetNewestFirmwareVersionAsync(string pid, CancellationToken cancellationToken)
	{
		return GetFirmwareResponseByPid(pid);
	}

	public async Task<FirmwareResponse> GetAllFirmwareVersionsAsync(string pid, CancellationToken cancellationToken)
	{
		return GetFirmwareResponseByPid(pid);
	}

	/// <summary>
	/// The entry is returned only if its version compares equal to firmwareVersion. For example, a
	/// catalog entry "1.2.3" asked for "1.2.3" gives Compare == 0 and a response, while any nonzero
	/// comparison gives null.
	/// </summary>
	public async Task<FirmwareResponse> GetFirmwareInfoByVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
	{
		return GetFirmwareResponseByPidAndVersion(pid, firmwareVersion);
	}

	/// <summary>
	/// currentVersion and targetVersion are not used. The stepped upgrade list always contains just
	/// the catalog entry's own version.
	/// </summary>
	public async Task<FirmwareResponse> GetSteppedFirmwareInfoAsync(string pid, string currentVersion, string targetVersion, CancellationToken cancellationToken)
	{
		return GetFirmwareResponseByPid(pid);
	}

	/// <summary>
	/// deviceComponentsJson is not consulted; matching uses only pid and version, and a miss throws
	/// instead of returning null.
	/// </summary>
	public async Task<MatchedFirmwareResponse> GetMatchedFirmwareVersionAsync(List<DeviceComponentInput> deviceComponentsJson, string pid, string version, CancellationToken cancellationToken)
	{
		return GetMatchedFirmwareResponseByPid(pid, version);
	}

	/// <summary>
	/// The rules document comes from the same catalog entry, so a version mismatch yields null
	/// exactly as in GetFirmwareInfoByVersionAsync.
	/// </summary>
	public async Task<FirmwareResponse> GetMetadataRulesJsonDocumentForFirmwareVersionAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
	{
		return GetFirmwareResponseByPidAndVersion(pid, firmwareVersion);
	}

	/// <summary>
	/// There is no local source for the public IP, so this returns null after the warning.
	/// </summary>
	public async Task<RootGetMyIp> GetMyPublicIpAsync(CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, reading public ip is not available");
		}
		
		return null;
	}

	/// <summary>
	/// Registration needs the cloud. All arguments are ignored and the result is null.
	/// </summary>
	public async Task<RegisteredDeviceModelRootObject> RegisterDeviceAsync(string deviceId, string deviceName, string sipMailbox, string token, string tenantToken, string roomType, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, registering device is not available");
		}

		return null;
	}

	public async Task<ProductCatalogResponse> GetDeviceCatalogDataAsync(string pid, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, reading device catalog data is not available");
		}

		return null;
	}

	public async Task<RegisteredEndUserDeviceForTenantModelRootObject> RegisterEndUserDeviceForTenantAsync(string deviceId, string tenantToken, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, registering end user device for tenant is not available");
		}

		return null;
	}

	public async Task<RegisteredEndUserDeviceModelRootObject> RegisterEndUserDeviceAsync(string jwt, string deviceId, string tenantId, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, registering end user device is not available");
		}

		return null;
	}

	public async Task<ClientCredentialsFromTenantTokenModelRootObject> ClientCredentialsFromTenantTokenAsync(string tenantToken, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, reading client credentials from tenant token is not available");
		}

		return null;
	}

	public async Task<ExchangePublicKeyModelRootObject> ExchangePublicKeyAsync(string clientVector, string clientPublicKey, string userOID, string tenantToken, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, exchanging public key is not available");
		}

		return null;
	}

	/// <summary>
	/// Rereads the catalog from disk on every call. The dictionary compares keys
	/// ordinal-ignore-case, so "0x1a2b" finds a folder named "0x1A2B". Returns null when the pid is
	/// absent.
	/// </summary>
	private FirmwareResponse GetFirmwareResponseByPid(string pid)
	{
			if (localProductCatalogReader.ReadAllFirmwareAvailable().TryGetValue(pid, out var value))
			{
				if (logger.IsEnabled(LogLevel.Debug))
				{
					logger.LogDebug("Firmware exists for pid: " + pid);
				}

				return CreateFirmwareResponseObject(value);

			}
			else
			{
				if (logger.IsEnabled(LogLevel.Debug))
				{
					logger.LogDebug("Firmware doesnt exists for pid: " + pid);
				}
			}
			
			return null;
	}

	/// <summary>
	/// Builds one ProductBuild and shares that single instance across the stepped, available and
	/// release nodes, so all of them report the same data. ArchiveUrl holds the local dfu.zip path
	/// rather than a web address, and Ids are empty strings.
	/// </summary>
	private static FirmwareResponse CreateFirmwareResponseObject(LocalProductCatalogEntry value)
	{
		ProductBuild productBuild = new()
		{
				Version = value.Rules.VersionOrSetId,
				ArchiveUrl = value.PathToFirmwareFile,
				Rules = new Rules()
				{
						Document = new Document()
						{
								Components = value.Rules.Components
						}
				}
		};

		// Both GetSteppedProductSoftwareByDeviceId and HardwareProduct are filled, so callers that
		// read either shape of the response see the same version.
		FirmwareResponse result = new()
		{
				GetSteppedProductSoftwareByDeviceId = new()
				{
						ProductSoftware = new ProductSoftware()
						{
								Id = "",
								ProductBuild = productBuild
						},
						SteppedUpgradeVersionList = new()
						{
								value.Rules.VersionOrSetId
						}
				},
				HardwareProduct = new()
				{
						AvailableProductSoftware = new AvailableProductSoftware()
						{
								Id = "",
								ProductBuild = productBuild,
								Version = value.Rules.VersionOrSetId
						},
						SoftwareReleases = new SoftwareReleases()
						{
								Edges = new()
								{
										new Edge()
										{
												// Exactly one release edge, because the local
												// catalog knows only one build per pid.
												Node = new Node()
												{
														Id = "",
														ProductBuild = productBuild,
														Version = value.Rules.VersionOrSetId
												}
										}
								}
						}
				}
		};
		return result;
	}

	/// <summary>
	/// Unlike the pid-only lookup, this logs nothing. It returns null both when the pid is missing
	/// and when the version differs.
	/// </summary>
	private FirmwareResponse GetFirmwareResponseByPidAndVersion(string pid, string version)
	{
			if (localProductCatalogReader.ReadAllFirmwareAvailable().TryGetValue(pid, out var value))
			{
				if (VersionsHelper.Compare(value.Rules.VersionOrSetId, version) == 0)
				{
					return CreateFirmwareResponseObject(value);
				}
			}

			return null;
	}

	public async Task<UserInvites> GetTenantAccesorInvitationsAsync(string jwt, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, getting to pending invites is not available");
		}

		return null;
	}

	/// <summary>
	/// Unlike the null-returning members, this gives callers a non-null result whose first value is
	/// null and whose second is the reason text.
	/// </summary>
	public async Task<Events.InvitationResult> AcceptTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
	{
		var errorMessage = "Network communication disabled, accepting invitation is not available";

		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning(errorMessage);
		}

		return new(null, errorMessage);
	}

	public async Task<Events.InvitationResult> DeclineTenantAccesorInvitationAsync(string jwt, string id, CancellationToken cancellationToken)
	{
		var errorMessage = "Network communication disabled, declining invitation is not available";

		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning(errorMessage);
		}

		return new(null, errorMessage);
	}

	/// <summary>
	/// Not marked async, so the null result is wrapped explicitly with Task.FromResult.
	/// </summary>
	public Task<ProductImagesCatalogResponse> GetProductImagesDataAsync(string pid, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, will not get product image data");
		}

		return Task.FromResult<ProductImagesCatalogResponse>(null);
	}

	public Task<GlobalSettingsResponse> GetCloudSupportedSettingsForDeviceAsync(string pid, string firmwareVersion, CancellationToken cancellationToken)
	{
		if (logger.IsEnabled(LogLevel.Warning))
		{
			logger.LogWarning("Network communication disabled, will not get global settings");
		}

		return Task.FromResult<GlobalSettingsResponse>(null);
	}

	/// <summary>
	/// Requires both the pid to be present and an equal version. Any miss logs at Debug and throws
	/// a plain Exception, so callers must catch it rather than test for null.
	/// </summary>
	private MatchedFirmwareResponse GetMatchedFirmwareResponseByPid(string pid, string version)
	{
			if (localProductCatalogReader.ReadAllFirmwareAvailable().TryGetValue(pid, out var value)
				&& VersionsHelper.Compare(value.Rules.VersionOrSetId, version) == 0)
			{
					if (logger.IsEnabled(LogLevel.Debug))
					{
							logger.LogDebug("Matched firmware exists for pid: " + pid + " and version: " + version);
					}

					return CreateMatchedFirmwareResponseObject(value);
			}

			if (logger.IsEnabled(LogLevel.Debug))
			{
					logger.LogDebug("Matched firwmare doesnt exists for pid: " + pid + " and version: " + version);
			}

			throw new Exception("Firmware doesnt exist");
	}

	/// <summary>
	/// Unlike CreateFirmwareResponseObject, the ProductBuild here has no Version set. The version
	/// is carried only on AvailableProductSoftware and on the single release Node.
	/// </summary>
	private static MatchedFirmwareResponse CreateMatchedFirmwareResponseObject(LocalProductCatalogEntry value)
	{
		ProductBuild productBuild = new()
		{
			ArchiveUrl = value.PathToFirmwareFile,
			Rules = new Rules()
			{
				Document = new Document()
				{
					Components = value.Rules.Components
				}
			}
		};

		MatchedFirmwareResponse result = new()
		{
			HardwareProduct = new()
			{
				AvailableProductSoftware = new AvailableProductSoftware()
				{
					Id = "",
					ProductBuild = productBuild,
					Version = value.Rules.VersionOrSetId
				},
				SoftwareReleases = new SoftwareReleases()
				{
					Edges = new()
					{
						new Edge()
						{
							Node = new Node()
							{
								Id = "",
								ProductBuild = productBuild,
								Version = value.Rules.VersionOrSetId
							}
						}
					}
				}
			}
		};
		return result;
	}
}
