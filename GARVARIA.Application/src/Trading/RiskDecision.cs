/*
 * The two outcomes of a risk check: allow or reject.
 */
namespace GARVARIA.Application.Trading;

public enum RiskDecision { Allow, Reject }
