using System.Threading;
using System.Threading.Tasks;

namespace GARVARIA.Infrastructure.Services.Adapters
{
    /// <summary>
    /// Interface pour les connexions qui supportent la déconnexion
    /// </summary>
    public interface IConnectionDisconnectable
    {
        /// <summary>
        /// Déconnexion propre
        /// </summary>
        Task DisconnectAsync(CancellationToken cancellationToken = default);
    }
}
