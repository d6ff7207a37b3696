/*
 * Two immutable value-equality records: a person with optional aliases, and a Guid-keyed job.
 */
using System;
using System.Collections.Generic;

namespace ValbeLix.App.Views.MeetingPage;

/// <summary>
/// Aliases is null when omitted, not an empty list.
/// </summary>
public sealed record PopoverPerson(string Id, string Name, bool Removable, IReadOnlyList<string>? Aliases = null);

public sealed record PopoverJob(Guid Id, string Name);
