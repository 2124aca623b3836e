/*
 * Reads the install key and the multiplayer name and signature; writes the name and signature as
 * one pair.
 */
namespace GameLauncher.Services.Accounts;

public interface IFreelancerRegistryService
{
    string ReadInstallKey();

    string ReadMpAccountName();

    string ReadMpAccountNameSig();

    void WriteMpAccount(string name, string sig);
}
