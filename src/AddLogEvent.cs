/*
 * Event bus message carrying one audit log entry for publishing.
 */
using System;
using opswat.mdss.core.infrastructure;
using opswat.mdss.eventbus.common;

namespace Mddso.Common.Logging;

[Serializable]
internal sealed class AddLogEvent : EventBusInternalMessage
{
    public required LogMessageDto LogEntry { get; init; }
}
