/*
 * The kinds of trading signal: entry, exit, or adjustment.
 */
namespace GARVARIA.Application.Trading;

public enum SignalKind { Entry, Exit, Adjust }
