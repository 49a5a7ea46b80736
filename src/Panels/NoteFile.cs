/*
 * Immutable record pairing a note's path and title with its modification time.
 */
using System;

namespace ZaldeDor.Panels;

/// <summary>
/// Equality compares path, title and time by value.
/// </summary>
public sealed record NoteFile(string Path, string Title, DateTime Modified);
