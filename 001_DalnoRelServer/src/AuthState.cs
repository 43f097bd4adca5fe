/*
 * Names four authentication states with fixed integer values, zero through three.
 */
namespace DalnoRel.Server;

internal enum AuthState
{
    NotAuthenticated = 0,
    Authenticating = 1,
    Authenticated = 2,
    SessionExpired = 3,
}
