/*
 * Reports a host's migration readiness: Hyper-V module and command availability, migration
 * settings, local switches and per-check results; supportedModes stays null unless given.
 */
using System.Collections.Generic;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record MigrationCapabilitiesResponse(
    string apiVersion,
    bool phase1Only,
    bool canRunPrecheck,
    bool moveVmCommandAvailable,
    bool compareVmCommandAvailable,
    bool hyperVModuleAvailable,
    bool vmMigrationEnabled,
    string authenticationType,
    string performanceOption,
    IReadOnlyList<string> localSwitches,
    IReadOnlyList<MigrationCheckItem> checks,
    IReadOnlyList<string>? supportedModes = null);
