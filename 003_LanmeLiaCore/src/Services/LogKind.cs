/*
 * Declares four log entry kinds, numbered 0 to 3 in declaration order.
 */
namespace LanmeLia.Core.Services;

public enum LogKind { Info, Ok, Warn, Error }
