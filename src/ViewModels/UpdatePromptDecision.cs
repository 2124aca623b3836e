/*
 * Defines the three outcomes of an update prompt: continue with the update, continue without it,
 * or abort.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Constants;
using GameLauncher.Models;
using GameLauncher.Services;
using GameLauncher.Services.Accounts;
using GameLauncher.Services.Accounts.Importer;
using GameLauncher.Services.Ui;
using Microsoft.Win32;

namespace GameLauncher.ViewModels;

public enum UpdatePromptDecision
{
    WithUpdate,
    WithoutUpdate,
    Aborted
}
