/*
 * Immutable record naming who acted, a user or an agent; the converter writes the kind as its
 * name.
 */
using System;
using System.Text.Json.Serialization;

namespace Quorum.Contracts;

[JsonConverter(typeof(JsonStringEnumConverter<ActorKind>))]
public enum ActorKind
{
    User,
    Agent,
}

public sealed record ActorSummary(ActorKind Kind, Guid? UserId, string DisplayName, string Initials);
