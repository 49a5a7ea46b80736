/*
 * Immutable value pairing a capture area's X and Y position with its size.
 */
namespace ZaldeDor.Capture;

public readonly record struct CaptureRect(int X, int Y, int Width, int Height);
