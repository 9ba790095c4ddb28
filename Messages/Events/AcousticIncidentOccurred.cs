/*
 * Event record that takes every AcousticIncidentInfo member and adds IEvent, declaring no members
 * of its own.
 */
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.Events;

public record AcousticIncidentOccurred : AcousticIncidentInfo, IEvent;
