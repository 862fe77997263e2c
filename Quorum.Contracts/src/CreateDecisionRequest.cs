/*
 * Immutable decision request; SupersedesDecisionId is null unless given.
 */
using System;
using System.Collections.Generic;

namespace Quorum.Contracts;

public sealed record CreateDecisionRequest(
    string Title,
    string Summary,
    IReadOnlyList<Guid> EvidenceMessageIds,
    Guid? SupersedesDecisionId = null);
