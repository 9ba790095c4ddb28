/*
 * Keeps the telemetry forwarding settings (whether reports are on and which server receives them)
 * in step across device policy updates, the key-value database and the telemetry forwarder, and
 * reports them back as a ZooEntity update. Policy updates go through ProcessTelemetrySettings in
 * this order: a text pre-filter, JSON deserialization into C10Policy, a check that the policy's
 * first device id is a Lens desktop application, forwarder configuration, a database save under
 * one fixed key, and an outgoing update message. InitializeFromSavedConfiguration replays the
 * stored settings into the forwarder, and Configure sets them directly. The
 * currentTelemetryEnabled and currentTelemetryServer fields mirror the last loaded, saved or
 * applied values and back the two getters.
 */
using LensControlService.CloudConnectivity.LensMessaging;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using LensControlService.Events;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.Json;
using C10Policy = LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming.C10Policy;
using IncomingManagementSchema = LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming.ManagementSchema;

namespace LensControlService.LensMessaging.TelemetryForwarder
{
    /// <summary>
    /// InitializeFromSavedConfiguration and ProcessTelemetrySettings catch and log every exception,
    /// so a malformed policy or a database failure does not propagate to their callers;
    /// SendZooEntityUpdate and Configure have no such guard of their own.
    /// </summary>
    public class TelemetryConfigurationService : ITelemetryConfigurationService
    {
        /// <summary>
        /// Single database key that holds both settings as one camelCase JSON object, written by
        /// SaveTelemetryConfiguration and read back by LoadTelemetryConfiguration.
        /// </summary>
        private const string TelemetryConfigurationKey = "TelemetryForwarder.Configuration";
        /// <summary>
        /// These snake_case names are matched as plain substrings of the raw policy text in
        /// IsValidPolicyForProcessing, not as parsed JSON properties.
        /// </summary>
        private const string ReporsEnabledPropertyName = "reports_enabled";
        private const string ReportServerPropertyName = "reports_server";

        private readonly ILogger<TelemetryConfigurationService> logger;
        private readonly ITelemetryForwarder telemetryForwarder;
        private readonly LensMessageSender lensMessageSender;
        private readonly IKeyValueDatabase keyDatabase;

        // Current telemetry configuration
        private bool currentTelemetryEnabled;
        /// <summary>
        /// Together with currentTelemetryEnabled, this caches the last known settings: filled at
        /// construction from the database, then overwritten by ApplyConfigurationToForwarder, by a
        /// successful save and by Configure; null means no server is known.
        /// </summary>
        private string currentTelemetryServer;

        // Constraint options for type event subscriptions
        private readonly string[] reportBooleanTypeEventsConstraintsOptions = { "true", "false" };

        /// <summary>
        /// Initializes a new instance of the TelemetryConfigurationService
        /// </summary>
        public TelemetryConfigurationService(
            ILogger<TelemetryConfigurationService> logger,
            ITelemetryForwarder telemetryForwarder,
            LensMessageSender lensMessageSender,
            IKeyValueDatabase keyDatabase)
        {
            this.logger = logger;
            this.telemetryForwarder = telemetryForwarder;
            this.lensMessageSender = lensMessageSender;
            this.keyDatabase = keyDatabase;

            // Load initial configuration
            try
            {
                // Only the cached fields are filled here; the forwarder itself is not configured
                // until InitializeFromSavedConfiguration runs. A null ReportsEnabled in the loaded
                // configuration is cached as false.
                var savedConfig = LoadTelemetryConfiguration();
                currentTelemetryEnabled = savedConfig.ReportsEnabled ?? false;
                currentTelemetryServer = savedConfig.ReportsServer;

                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Initialized telemetry configuration service with saved values: Enabled={Enabled}, Server={Server}",
                        currentTelemetryEnabled, currentTelemetryServer ?? "(null)");
                }
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning(ex, "Failed to load initial telemetry configuration, using defaults");
                }
            }
        }

        /// <summary>
        /// Initializes the telemetry forwarder from saved configuration
        /// </summary>
        public void InitializeFromSavedConfiguration()
        {
            try
            {
                // The check uses the stored "DeviceId" key; for any other application the saved
                // settings are neither applied to the forwarder nor reported.
                if (!IsCurrentApplicationLensDesktop())
                {
                    return;
                }

                TelemetryForwarderConfiguration savedConfiguration = LoadTelemetryConfiguration();
                ApplyConfigurationToForwarder(savedConfiguration);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning(ex, "Failed to initialize telemetry forwarder from saved configuration, will use defaults");
                }
            }
        }

        /// <summary>
        /// Processes telemetry settings from a device policy update
        /// </summary>
        public void ProcessTelemetrySettings(DevicePolicyUpdateReceived policy)
        {
            try
            {
                // Rejects empty payloads, and payloads that mention neither telemetry property,
                // before any JSON parsing, so unrelated policies cost only two substring searches.
                if (!IsValidPolicyForProcessing(policy))
                {
                    return;
                }

                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Processing telemetry settings from policy: {Policy}", policy.Policy);
                }

                // Process the policy JSON to extract telemetry settings
                ProcessPolicyJson(policy.Policy);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(ex, "Failed to process telemetry settings");
                }
            }
        }

        /// <summary>
        /// An empty or missing stored value, a stored JSON null, or any exception from the read or
        /// the parse all fall back to TelemetryForwarderConfiguration.Default, so callers get a
        /// configuration object instead of an exception.
        /// </summary>
        private TelemetryForwarderConfiguration LoadTelemetryConfiguration()
        {
            try
            {
                string savedConfigJson = this.keyDatabase.Read(TelemetryConfigurationKey);

                if (string.IsNullOrEmpty(savedConfigJson))
                {
                    return GetDefaultConfiguration();
                }

                return DeserializeConfiguration(savedConfigJson);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning(ex, "Failed to deserialize saved telemetry configuration, using defaults");
                }
                return TelemetryForwarderConfiguration.Default;
            }
        }

        /// <summary>
        /// Replaces whatever was stored under TelemetryConfigurationKey. A null enabled is stored
        /// as null but cached as false. The cached fields change only after the database write
        /// returns, so if serialization or the write throws, the exception is logged and the
        /// previous in-memory values remain.
        /// </summary>
        private void SaveTelemetryConfiguration(bool? enabled, string? serverUrl)
        {
            try
            {
                TelemetryForwarderConfiguration configuration = new()
                {
                    ReportsEnabled = enabled,
                    ReportsServer = serverUrl
                };

                string serializedConfig = SerializeConfiguration(configuration);
                this.keyDatabase.Save(TelemetryConfigurationKey, serializedConfig);

                // Update current state
                currentTelemetryEnabled = enabled ?? false;
                currentTelemetryServer = serverUrl;

                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Saved telemetry configuration: {Configuration}", serializedConfig);
                }
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning(ex, "Failed to save telemetry configuration");
                }
            }
        }

        /// <summary>
        /// Stops without error at the first missing piece: a null policy, no device id, a device
        /// that is not a Lens desktop application, or no management schema. Malformed JSON throws
        /// and is logged by the catch below. Worked case: a policy whose first device id is "ABC",
        /// with ReportsEnabled true and ReportsServer null, configures the forwarder with (true,
        /// null), saves {true, null} and sends an update for entity "abc".
        /// </summary>
        private void ProcessPolicyJson(string payloadJson)
        {
            try
            {
                C10Policy? policy = DeserializePolicy(payloadJson);
                if (policy == null) return;

                // Only the first device id is used, even when the policy lists several; the
                // string.Empty that GetFirstDeviceId returns for an empty list ends processing
                // here.
                string deviceId = GetFirstDeviceId(policy);
                if (string.IsNullOrEmpty(deviceId) || !CheckLensDesktopApplication.IsLensDesktopApplication(deviceId, keyDatabase))
                {
                    return;
                }

                IncomingManagementSchema? managementSchema = ExtractManagementSchema(policy);
                if (managementSchema == null) return;

                ProcessManagementSchema(deviceId, managementSchema);
            }
            catch (Exception ex)
            {
                if (this.logger.IsEnabled(LogLevel.Error))
                {
                    this.logger.LogError(ex, "Error processing policy JSON");
                }
            }
        }

        /// <summary>
        /// Both values are passed on unchanged, including nulls, so a property absent from the
        /// schema is applied, saved and reported as null.
        /// </summary>
        private void ProcessManagementSchema(string deviceId, IncomingManagementSchema managementSchema)
        {
            bool? reportsEnabled = managementSchema.ReportsEnabled;
            string? reportsServer = managementSchema.ReportsServer;

            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("Configuring telemetry forwarder for device {DeviceId}: Enabled={Enabled}, Server={ServerUrl}",
                    deviceId, reportsEnabled, reportsServer ?? "(null)");
            }

            // Configuring and saving come before the update message, so the saved state reflects
            // the policy even if sending the update throws; that exception is caught and logged by
            // ProcessPolicyJson.
            ApplyTelemetryConfiguration(reportsEnabled, reportsServer);
            SendZooEntityUpdate(deviceId, reportsEnabled, reportsServer);
        }

        /// <summary>
        /// The forwarder is configured before the save, so a failed save, which
        /// SaveTelemetryConfiguration only logs, still leaves the forwarder using the new values.
        /// </summary>
        private void ApplyTelemetryConfiguration(bool? enabled, string? serverUrl)
        {
            // Notify the forwarder
            telemetryForwarder.Configure(enabled, serverUrl);

            // Save the configuration
            SaveTelemetryConfiguration(enabled, serverUrl);
        }

        /// <summary>
        /// Builds the nested Data.Com.Valnenex.ManagementSchema payload and hands it to
        /// LensMessageSender; any exception from building or sending goes to the caller.
        /// </summary>
        public void SendZooEntityUpdate(string deviceId, bool? reportsEnabled, string? reportsServer)
        {
            var zooEntityUpdate = CreateTelemetryZooEntityUpdate(deviceId, reportsEnabled, reportsServer);
            this.lensMessageSender.SendZooEntityUpdateMessage(zooEntityUpdate);
        }

        private C10Policy? DeserializePolicy(string payloadJson)
        {
            // Uses the shared options, so property names match case-insensitively and
            // StringToNullableBooleanConverter is registered. A literal JSON null yields null
            // here.
            C10Policy? policy = JsonSerializer.Deserialize<C10Policy>(payloadJson, CreateJsonSerializerOptions());

            if ((policy == null) && this.logger.IsEnabled(LogLevel.Warning))
            {
                this.logger.LogWarning("Failed to deserialize policy JSON");
            }

            return policy;
        }

        private string GetFirstDeviceId(C10Policy policy)
        {
            List<string> deviceIds = policy.GetDeviceIds();
            if (deviceIds.Count == 0)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning("No device IDs found in policy, cannot send ZooEntity update");
                }
                return string.Empty;
            }

            return deviceIds[0];
        }

        private IncomingManagementSchema? ExtractManagementSchema(C10Policy policy)
        {
            // A null at any link of Input, Com and Valnenex yields null, which ProcessPolicyJson
            // treats as nothing to apply.
            IncomingManagementSchema? schema = policy.Input?.Com?.Valnenex?.ManagementSchema;
            if ((schema == null) && this.logger.IsEnabled(LogLevel.Debug))
            {
                this.logger.LogDebug("No management schema found in policy");
            }
            return schema;
        }

        private bool IsValidPolicyForProcessing(DevicePolicyUpdateReceived policy)
        {
            if (string.IsNullOrEmpty(policy.Policy))
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Empty policy received, skipping processing");
                }
                return false;
            }

            // Either name appearing anywhere in the text is enough, for example inside a value or
            // in an unrelated section; such a policy still passes here and is sorted out later by
            // the schema lookup.
            if (!policy.Policy.Contains(ReporsEnabledPropertyName) && !policy.Policy.Contains(ReportServerPropertyName))
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Policy doesn't contain telemetry settings, skipping processing");
                }
                return false;
            }

            return true;
        }

        private bool IsCurrentApplicationLensDesktop()
        {
            // The value read for "DeviceId" is passed straight through, so a missing id is handled
            // however CheckLensDesktopApplication handles it.
            if (!CheckLensDesktopApplication.IsLensDesktopApplication(keyDatabase.Read("DeviceId"), keyDatabase))
            {
                if (this.logger.IsEnabled(LogLevel.Debug))
                {
                    this.logger.LogDebug("Not a LensDesktop application, skipping telemetry forwarder initialization");
                }
                return false;
            }

            return true;
        }

        private TelemetryForwarderConfiguration GetDefaultConfiguration()
        {
            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                this.logger.LogDebug("No saved telemetry configuration found, using defaults");
            }
            return TelemetryForwarderConfiguration.Default;
        }

        /// <summary>
        /// A stored JSON null gives Default rather than null. Malformed JSON throws, and
        /// LoadTelemetryConfiguration's catch turns that into Default.
        /// </summary>
        private TelemetryForwarderConfiguration DeserializeConfiguration(string configJson)
        {
            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                this.logger.LogDebug("Loading telemetry configuration from database: {ConfigJson}", configJson);
            }

            TelemetryForwarderConfiguration? configuration = JsonSerializer.Deserialize<TelemetryForwarderConfiguration>(configJson, CreateJsonSerializerOptions());
            
            if (configuration == null)
            {
                if (this.logger.IsEnabled(LogLevel.Warning))
                {
                    this.logger.LogWarning("Deserialized telemetry configuration was null, using defaults");
                }
                return TelemetryForwarderConfiguration.Default;
            }

            if (this.logger.IsEnabled(LogLevel.Debug))
            {
                this.logger.LogDebug("Successfully loaded telemetry configuration: Enabled={Enabled}, Server={Server}",
                    configuration.ReportsEnabled, configuration.ReportsServer ?? "(null)");
            }

            return configuration;
        }

        /// <summary>
        /// Does not write to the database. It configures the forwarder, refreshes the cached fields
        /// and, for a non-empty Lens desktop device id, sends the saved values as a ZooEntity
        /// update.
        /// </summary>
        private void ApplyConfigurationToForwarder(TelemetryForwarderConfiguration configuration)
        {
            if (this.logger.IsEnabled(LogLevel.Information))
            {
                this.logger.LogInformation("Initializing telemetry forwarder with saved configuration: Enabled={Enabled}, Server={ServerUrl}",
                    configuration.ReportsEnabled, configuration.ReportsServer ?? "(null)");
            }

            this.telemetryForwarder.Configure(configuration.ReportsEnabled, configuration.ReportsServer);

            // Update current state
            currentTelemetryEnabled = configuration.ReportsEnabled ?? false;
            currentTelemetryServer = configuration.ReportsServer;

            // Send ZooEntity update for the current application instance with saved configuration
            string deviceId = this.keyDatabase.Read("DeviceId");
            // Reads DeviceId again and repeats the Lens desktop check already made in
            // InitializeFromSavedConfiguration; an empty id skips only the update message.
            if (!string.IsNullOrEmpty(deviceId) && CheckLensDesktopApplication.IsLensDesktopApplication(deviceId, this.keyDatabase))
            {
                this.SendZooEntityUpdate(deviceId, configuration.ReportsEnabled, configuration.ReportsServer);
            }
        }

        /// <summary>
        /// Only camelCase naming is set for writing; reading back uses CreateJsonSerializerOptions,
        /// which also matches names case-insensitively.
        /// </summary>
        private string SerializeConfiguration(TelemetryForwarderConfiguration configuration)
        {
            var options = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false // Keep compact for database storage
            };

            return JsonSerializer.Serialize(configuration, options);
        }

        /// <summary>
        /// Builds a new options instance on every call; the same settings are used for incoming
        /// policies and for the stored configuration.
        /// </summary>
        private JsonSerializerOptions CreateJsonSerializerOptions()
        {
            return new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                PropertyNameCaseInsensitive = true,
                Converters =
                    {
                        new StringToNullableBooleanConverter()
                    }
            };
        }

        /// <summary>
        /// EntityId is the device id lowercased, so "ABC" is reported as "abc".
        /// </summary>
        private DeviceZooEntityUpdateData CreateTelemetryZooEntityUpdate(string deviceId, bool? reportsEnabledStr, string? reportsServer)
        {
            var reportsEnabledProperty = CreateReportsEnabledProperty(reportsEnabledStr);
            var reportsServerProperty = CreateReportsServerProperty(reportsServer);
            var managementSchema = CreateManagementSchema(reportsEnabledProperty, reportsServerProperty);

            return new DeviceZooEntityUpdateData
            {
                EntityId = deviceId.ToLower(),
                Data = new Data
                {
                    Com = new Com
                    {
                        Valnenex = new Valnenex
                        {
                            ManagementSchema = managementSchema
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The nullable bool is carried as is. Every update references the same shared
        /// reportBooleanTypeEventsConstraintsOptions array for its "true"/"false" options.
        /// </summary>
        private BaseBoolProperty CreateReportsEnabledProperty(bool? reportsEnabled)
        {
            return new BaseBoolProperty()
            {
                Data = new PropertyData<bool?>
                {
                    Value = reportsEnabled,
                    Mutable = true,
                    Readable = true,
                    Constraints = new ConstraintsData
                    {
                        Options = reportBooleanTypeEventsConstraintsOptions
                    }
                }
            };
        }

        /// <summary>
        /// The server property gets an empty option list, unlike the two options of the boolean
        /// property.
        /// </summary>
        private BaseStringProperty CreateReportsServerProperty(string? reportsServer)
        {
            return new BaseStringProperty()
            {
                Data = new PropertyData<string?>
                {
                    Value = reportsServer,
                    Mutable = true,
                    Readable = true,
                    Constraints = new ConstraintsData
                    {
                        Options = Array.Empty<string>()
                    }
                }
            };
        }

        private ManagementSchema CreateManagementSchema(BaseBoolProperty reportsEnabledProperty, BaseStringProperty reportsServerProperty)
        {
            return new ManagementSchema
            {
                ReportsEnabled = reportsEnabledProperty,
                ReportsServer = reportsServerProperty,
            };
        }

        public bool GetCurrentTelemetryEnabled()
        {
            return this.currentTelemetryEnabled;
        }

        public string? GetCurrentTelemetryServer()
        {
            return this.currentTelemetryServer;
        }

        /// <summary>
        /// Unlike the policy path, a null or empty serverUrl keeps the previous server. For
        /// example, Configure(false, "") with server S cached disables forwarding and saves {false,
        /// S}. Because enabled is a plain bool here, false is stored explicitly rather than null.
        /// </summary>
        public void Configure(bool enabled, string serverUrl)
        {
            this.currentTelemetryEnabled = enabled;
            this.currentTelemetryServer = !string.IsNullOrEmpty(serverUrl) ? serverUrl : this.currentTelemetryServer;

            // Configure the forwarder
            this.telemetryForwarder.Configure(enabled, this.currentTelemetryServer);

            // Save the configuration
            SaveTelemetryConfiguration(enabled, this.currentTelemetryServer);
        }
    }
}
