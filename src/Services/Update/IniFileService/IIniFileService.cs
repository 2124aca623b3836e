/*
 * Contracts for parsing INI directive tokens, checking whether a file's value needs updating, and
 * reading a single section key value.
 */
using GameLauncher.Constants;
using GameLauncher.Models;

namespace GameLauncher.Services.Update.IniFileService;

public interface IIniDirectiveEvaluator
{
    bool RequiresUpdateFor(string iniPath, IniDirective directive, out string actualValue);

    bool TryParse(string token, out IniDirective directive);
}

public interface IIniFileService
{
    string ReadValue(string iniPath, string section, string key);
}
