using System.Threading.Tasks;

namespace DalnoRel.Server
{
    /// <summary>
    /// Supplies the session state and access tokens for authenticated calls.
    /// </summary>
    public interface IAuthTokenProvider
    {
        /// <summary>
        /// Read synchronously, while fetching a token is asynchronous and must be awaited.
        /// </summary>
        bool HasSession { get; }

        string Zone { get; }

        Task<string> GetAccessTokenAsync();
        void InvalidateAccessToken();
    }
}
