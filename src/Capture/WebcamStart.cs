namespace ZaldeDor.Capture;

/// <summary>What the webcam window does once the picture is live: nothing, take a photo, or start recording.</summary>
public enum WebcamStart { None, Photo, Record }
