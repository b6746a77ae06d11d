using RemoteDesk.Protocol.Enums;

namespace RemoteDesk.App.ViewModels;

/// <summary>One entry of the video quality selector.</summary>
public sealed record QualityPresetOptionViewModel(VideoQualityPreset Preset, string Label);
