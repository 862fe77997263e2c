/*
 * Declares the shared enums for work accounts, automations, AI candidates and tool authority.
 * Enums marked with JsonStringEnumConverter are written to JSON as their member names. The three
 * work-account enums have no such attribute, so they follow the serializer options' enum handling.
 */
using System;
using System.Text.Json.Serialization;

namespace Quorum.Contracts;

public enum WorkAccountProvider
{
    Zoho
}

/// <summary>
/// Each service is its own bit, so a set of services combines with |; for example, Mail | Tasks is
/// 1 | 4 = 5.
/// </summary>
[Flags]
public enum WorkAccountService
{
    None = 0,
    Mail = 1 << 0,
    Calendar = 1 << 1,
    Tasks = 1 << 2,
    Notes = 1 << 3,
    Contacts = 1 << 4,
    /// <summary>
    /// All equals 31, so any new service must also be added here.
    /// </summary>
    All = Mail | Calendar | Tasks | Notes | Contacts
}

public enum WorkAccountStatus
{
    Pending,
    Connected,
    NeedsAttention,
    Disabled
}

[JsonConverter(typeof(JsonStringEnumConverter<ExecutionMode>))]
public enum ExecutionMode
{
    Suggest,
    Draft,
    RequireApproval,
    Automatic
}

[JsonConverter(typeof(JsonStringEnumConverter<AutomationTriggerKind>))]
public enum AutomationTriggerKind
{
    Interval,
    Cron,
    OneTime
}

[JsonConverter(typeof(JsonStringEnumConverter<AutomationKind>))]
public enum AutomationKind
{
    MailboxMonitor,
    Reminder,
    McpActionChain
}

[JsonConverter(typeof(JsonStringEnumConverter<AutomationRunStatus>))]
public enum AutomationRunStatus
{
    Running,
    Succeeded,
    Failed
}

[JsonConverter(typeof(JsonStringEnumConverter<AiCandidateStatus>))]
public enum AiCandidateStatus
{
    Pending,
    Staged,
    Dismissed
}

[JsonConverter(typeof(JsonStringEnumConverter<ToolAuthorityMode>))]
public enum ToolAuthorityMode
{
    Disabled,
    RequireApproval,
    Automatic
}
