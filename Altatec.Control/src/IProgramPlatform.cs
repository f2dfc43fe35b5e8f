/*
 * Abstraction over finding, starting, liveness checking and activating program instances,
 * implemented for Windows by WindowsPrograms.
 */
namespace Altatec.Control;

public interface IProgramPlatform
{
    InstanceSearch Find(string executable);

    ProgramInstance Start(ProgramAction action);

    bool IsAlive(ProgramInstance instance);

    Task<CommandResult> ActivateAsync(ProgramInstance instance, CancellationToken cancellationToken);
}
