/*
 * An immutable record pairing a message with one named object's id and sequence number.
 */
namespace QualaLio.Core.Plans;

public sealed record PlanProblem(int Sequence, Guid ObjectId, string Name, string Message);
