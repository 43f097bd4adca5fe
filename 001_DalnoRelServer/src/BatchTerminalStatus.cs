/*
 * Lists six final outcomes of a batch, with Success as zero.
 */
namespace DalnoRel.Server;

internal enum BatchTerminalStatus
{
    Success = 0,
    OpFailure = 1,
    OpTimeout = 2,
    BatchTimeout = 3,
    FinalizeFailure = 4,
    UnexpectedException = 5,
}
