using System;

namespace QualaLio.Core.Plans;

/// <summary>One source selected for a move action.</summary>
public readonly record struct MoveSource(MoveKind Kind, Guid Id);
