/*
 * Message kinds have implicit values Text = 0, Action = 1 and Ai = 2, so reordering them changes
 * their numeric values.
 */
namespace Quorum.Contracts;

public enum MessageKind { Text, Action, Ai }
