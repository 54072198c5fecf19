// The watchdog reads its own health result's state under this name.
global using WatchdogState = QuaroTro.Bridge.Edge.Core.Health.HealthState;
