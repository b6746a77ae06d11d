namespace RemoteDesk.App.ViewModels;

/// <summary>One entry of the monitor selector; Index -1 stands for all monitors.</summary>
public sealed record MonitorOptionViewModel(int Index, string Label);
