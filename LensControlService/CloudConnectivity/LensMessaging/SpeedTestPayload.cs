using System;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.CloudConnectivity.LensMessaging
{
    /// <summary>
    /// 
    /// "{\"attr\":\"hubv3\",
    /// \"version\":\"0.0.1\",
    /// \"value\":{\"eventTime\":\"2023-08-15T10:03:01.0519353Z",
    /// \"eventType\":\"DeviceInfo.deviceInfoUpdate\",
    /// \"eventVersion\":\"0.0.1\",
    /// \"eventData\":{\"deviceId\":\"device-01.example\",
    /// \"updateType\":\"CHANGED\",
    /// \"metadata\":{\"bandwidth\":{\"endTime\":\"2023-08-15T10:03:00.6131563Z\","
    ///     \"downloadMbps\":5243.07,
    ///     \"uploadMbps\":5228.1,
    ///     \"pingLatencyMs\":0,
    ///     \"pingJitterMs\":0,
    ///     \"pingLossPercent\":0}}},
    /// \"sourceAgent\":\"B\",\"sourceExecutionContext\":\"Module\",\"tenantId\":\"GA.SUT\"}}"
    /// </summary>
    public record SpeedTestPayload
    {
        /// <summary>
        /// Gets the schema version  (should be hubv3)  
        /// </summary>
        public string Attr { get; init; }

        /// <summary>
        /// Gets the telemetry point version        
        /// </summary>
        public string Version { get; init; }

        /// <summary>
        /// Gets the telemetry point value
        /// </summary>
        public SpeedTestValue Value { get; init; }

        public SpeedTestPayload()
        {
            // Defaults to the schema attribute and version shown in the sample, so callers set
            // only Value.
            Attr = "hubv3";
            Version = "0.0.1";
        }
    }

    /// <summary>
    /// {
    /// \"value\":{
    /// \"eventTime\":\"2023-08-15T10:03:01.0519353Z",
    /// \"eventType\":\"DeviceInfo.deviceInfoUpdate\",
    /// \"eventVersion\":\"0.0.1\",
    /// \"eventData\":{
    /// \"deviceId\":\"device-01.example\",
    /// \"updateType\":\"CHANGED\",
    /// \"metadata\":{
    /// \"bandwidth\":{
    /// \"endTime\":\"2023-08-15T10:03:00.6131563Z\",
    /// "\downloadMbps\":5243.07,
    /// \"uploadMbps\":5228.1,
    /// \"pingLatencyMs\":0,
    /// \"pingJitterMs\":0,
    /// \"pingLossPercent\":0}}},
    /// \"sourceAgent\":\"B\",\"sourceExecutionContext\":\"Module\",\"tenantId\":\"GA.SUT\"}}
    /// </summary>
    public record SpeedTestValue : ProxyAgentData
    {
        /// <summary>
        /// Defaults to the construction time in UTC, not the time the test ran; set it explicitly
        /// to report another time.
        /// </summary>
        public DateTime EventTime { get; init; }
        public string EventType { get; init; }
        public string EventVersion { get; init; }
        public SpeedTestEventData EventData { get; init; }

        public SpeedTestValue()
        {
            this.EventTime = DateTime.UtcNow;
            // Fixed event type and version matching the sample payload; only EventData normally
            // varies.
            this.EventType = "DeviceInfo.deviceInfoUpdate";
            this.EventVersion = "0.0.1";
        }
    }

    /// <summary>
    /// {
    /// \"value\":{
    /// \"eventTime\":\"2023-08-15T10:03:01.0519353Z",
    /// \"eventType\":\"DeviceInfo.deviceInfoUpdate\",
    /// \"eventVersion\":\"0.0.1\",
    /// \"eventData\":{
    /// \"deviceId\":\"device-01.example\",
    /// \"updateType\":\"CHANGED\",
    /// \"metadata\":{
    /// \"bandwidth\":{
    /// \"endTime\":\"2023-08-15T10:03:00.6131563Z\",
    /// "\downloadMbps\":5243.07,
    /// \"uploadMbps\":5228.1,
    /// \"pingLatencyMs\":0,
    /// \"pingJitterMs\":0,
    /// \"pingLossPercent\":0}}},
    /// \"sourceAgent\":\"B\",\"sourceExecutionContext\":\"Module\",\"tenantId\":\"GA.SUT\"}}
    /// </summary>
    public record SpeedTestEventData
    {
        public string DeviceId { get; init; }
        public string UpdateType { get; init; }
        public SpeedTestMetadata Metadata { get; init; }

        public SpeedTestEventData()
        {
            // DeviceId starts empty and must be filled by the caller before sending.
            this.DeviceId = string.Empty;
            // Defaults to the update type used in the sample payload.
            this.UpdateType = "CHANGED";
        }
    }

    /// <summary>
    /// {
    /// \"value\":{
    /// \"eventTime\":\"2023-08-15T10:03:01.0519353Z",
    /// \"eventType\":\"DeviceInfo.deviceInfoUpdate\",
    /// \"eventVersion\":\"0.0.1\",
    /// \"eventData\":{
    /// \"deviceId\":\"device-01.example\",
    /// \"updateType\":\"CHANGED\",
    /// \"metadata\":{
    /// \"bandwidth\":{
    /// \"endTime\":\"2023-08-15T10:03:00.6131563Z\",
    /// "\downloadMbps\":5243.07,
    /// \"uploadMbps\":5228.1,
    /// \"pingLatencyMs\":0,
    /// \"pingJitterMs\":0,
    /// \"pingLossPercent\":0}}},
    /// \"sourceAgent\":\"B\",\"sourceExecutionContext\":\"Module\",\"tenantId\":\"GA.SUT\"}}
    /// </summary>
    public record SpeedTestMetadata
    {
        /// <summary>
        /// Bandwidth is left null until assigned.
        /// </summary>
        public SpeedTestBandwidth Bandwidth { get; init; }
    }

    /// <summary>
    /// <value>
    /// "eventTime":\"2023-08-15T10:03:01.0519353Z",
    /// \"eventType\":\"DeviceInfo.deviceInfoUpdate\",
    /// \"eventVersion\":\"0.0.1\",
    /// \"eventData\":{\"deviceId\":\"device-01.example\",
    /// \"updateType\":\"CHANGED\",
    /// \"metadata\":{\"bandwidth\":{
    /// \"endTime\":\"2023-08-15T10:03:00.6131563Z\",
    /// \"downloadMbps\":5243.07,
    /// \"uploadMbps\":5228.1,
    /// \"pingLatencyMs\":0,
    /// \"pingJitterMs\":0,
    /// \"pingLossPercent\":0}}},
    /// \"sourceAgent\":\"B\",
    /// \"sourceExecutionContext\":\"Module\",
    /// \"tenantId\":\"GA.SUT\"}}
    /// </value>
    /// </summary>
    public record SpeedTestBandwidth
    {

        /// <summary>
        /// Gets the event end time
        /// </summary>
        public DateTime EndTime { get; init; }
        /// <summary>
        /// Gets the download bandwidth in Mbps
        /// </summary>
        public double DownloadMbps { get; init; }
        /// <summary>
        /// Gets the upload bandwidth in Mbps
        /// </summary>
        public double UploadMbps { get; init; }
        /// <summary>
        /// Gets the latency in milliseconds between the network roundtrip
        /// </summary>
        public int PingLatencyMs { get; init; }

        /// <summary>
        /// Gets the Ping jitter in milliseconds - variation in time between packets received 
        /// </summary>
        public int PingJitterMs { get; init; }
        /// <summary>
        /// Gets the percentage of packets lost in the network
        /// </summary>
        public int PingLossPercent { get; init; }

        /// <summary>
        /// EndTime defaults to UTC now; assign the measured end time when known.
        /// </summary>
        public SpeedTestBandwidth()
        {
            this.EndTime = DateTime.UtcNow;
        }
    }
}
