/*
 * Shared enums and delegate types for notifications, status events and the licence check;
 * StatTypes declares no members.
 */
using ObtaNo.Devices;

public enum BMNotificationType { INFO, ERROR, CONNECT, DISCONNECT }

public enum BMStatusEvent { INITIALIZED, PAUSE }

public delegate void BMStatusEventDelegate(BMStatusEvent status, TouchDevice device);

public delegate void AuthenticationComplete(bool verified);

public delegate void AuthenticationError(string message);

/// <summary>
/// Kinds of statistic for ObtaNoAuthenticationModule.LogStat.
/// </summary>
public enum StatTypes { }
