using RemoteDesk.App.Sessions.Configuration;
using System;
using RemoteDesk.Protocol.Identity;

namespace RemoteDesk.App.ViewModels;

/// <summary>
/// Mô hình hiển thị cho từng dòng trong danh sách Phiên kết nối gần đây.
/// Cung cấp ID định dạng chuẩn, tên máy tính gốc, mốc thời gian thực dạng chữ (ví dụ: Vừa xong, 5 phút trước)
/// và các lệnh điều khiển (Chọn, Kết nối, Ghim, Xóa).
/// </summary>
public sealed class RecentSessionItemViewModel : ObservableObject
{
    private readonly Action<string, string> _saveAliasAction;
    private bool _isOnline;
    private bool _isEditingAlias;
    private string _aliasDraft;

    public RecentSessionItemViewModel(
        RecentSessionEntry entry,
        DateTimeOffset nowUtc,
        bool initialIsOnline,
        Action<string> selectAction,
        Action<string> connectAction,
        Action<string> togglePinAction,
        Action<string, string> saveAliasAction,
        Action<string> removeAction)
    {
        _saveAliasAction = saveAliasAction;
        _isOnline = initialIsOnline;
        // Commands and alias saves key on the ID exactly as stored in the entry, not on the
        // regrouped FormattedId.
        NormalizedId = entry.TargetDeviceId;
        // If the stored ID cannot be normalized, it is shown unchanged rather than dropped.
        FormattedId = DeviceIdentityHelper.TryNormalizeDeviceId(entry.TargetDeviceId, out var normalized)
            ? DeviceIdentityHelper.FormatDeviceId(normalized)
            : entry.TargetDeviceId;

        // A host name counts as distinct only if, once trimmed, it differs case-insensitively from
        // both the formatted and the stored ID. A partner reporting "221 874 926" as its name
        // therefore gets the placeholder title instead.
        var hasDistinctName = !string.IsNullOrWhiteSpace(entry.DisplayName)
            && !string.Equals(entry.DisplayName.Trim(), FormattedId, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(entry.DisplayName.Trim(), NormalizedId, StringComparison.OrdinalIgnoreCase);

        HostDisplayName = hasDistinctName ? entry.DisplayName.Trim() : null;
        DisplayName = HostDisplayName ?? $"Máy đối tác • {FormattedId}";
        HasDistinctDisplayName = hasDistinctName;
        CustomAlias = string.IsNullOrWhiteSpace(entry.CustomAlias) ? null : entry.CustomAlias.Trim();
        EffectiveTitle = CustomAlias ?? DisplayName;
        IsPinned = entry.IsPinned;
        HasSavedPassword = !string.IsNullOrWhiteSpace(entry.ProtectedSavedPasswordBase64);
        // The draft starts from the alias, then the host name, and never from the placeholder
        // title. That keeps the editor from being prefilled with generated text.
        _aliasDraft = CustomAlias ?? HostDisplayName ?? string.Empty;

        LastConnectedText = entry.LastConnectedUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
        // This is computed once from nowUtc. The text does not age unless the item is rebuilt with
        // a newer time.
        RelativeTimeText = FormatRelativeTimeVietnamese(entry.LastConnectedUtc, nowUtc);
        // The host name goes in the subtitle only when an alias occupies the title, so it never
        // appears twice.
        SubtitleText = !string.IsNullOrWhiteSpace(CustomAlias) && !string.IsNullOrWhiteSpace(HostDisplayName)
            ? $"{FormattedId}  •  {HostDisplayName}  •  {RelativeTimeText}"
            : $"{FormattedId}  •  {RelativeTimeText}";

        RemoveAccessibleName = $"Xóa máy {FormattedId} khỏi danh sách gần đây";
        SelectAccessibleName = $"Điền ID {FormattedId} ({EffectiveTitle}) vào ô kết nối";

        SelectCommand = new RelayCommand(() => selectAction(NormalizedId));
        ConnectCommand = new RelayCommand(() => connectAction(NormalizedId));
        TogglePinCommand = new RelayCommand(() => togglePinAction(NormalizedId));
        BeginEditAliasCommand = new RelayCommand(BeginEditAlias);
        SaveAliasCommand = new RelayCommand(CommitAlias);
        CancelEditAliasCommand = new RelayCommand(CancelEditAlias);
        RemoveCommand = new RelayCommand(() => removeAction(NormalizedId));
    }

    /// <summary>ID nguyên bản đã được chuẩn hóa (viết liền, không có dấu cách).</summary>
    public string NormalizedId { get; }

    /// <summary>ID hiển thị định dạng chia cụm (ví dụ: 221 874 926).</summary>
    public string FormattedId { get; }

    /// <summary>Tên máy chủ khác với ID (nếu có), nếu không bằng null.</summary>
    public string? HostDisplayName { get; }

    /// <summary>Tên hiển thị trên danh sách (tên máy gốc hoặc ID định dạng mặc định).</summary>
    public string DisplayName { get; }

    /// <summary>Bí danh do người dùng tự đặt cục bộ (nếu có).</summary>
    public string? CustomAlias { get; }

    /// <summary>Tiêu đề chính hiển thị trên danh sách (Ưu tiên bí danh, sau đó là tên máy chủ, cuối cùng là ID)</summary>
    public string EffectiveTitle { get; }

    /// <summary>Xác định xem đối tác có cung cấp tên máy chủ khác so với ID hay không.</summary>
    public bool HasDistinctDisplayName { get; }

    /// <summary>Trạng thái ghim của dòng hiện tại.</summary>
    public bool IsPinned { get; }

    /// <summary>Trạng thái dòng hiện tại có mật khẩu được ghi nhớ cục bộ hay không.</summary>
    public bool HasSavedPassword { get; }

    /// <summary>Chữ hiển thị trên nút ghim ("Ghim" hoặc "Bỏ ghim").</summary>
    public string PinButtonText => IsPinned ? "Bỏ ghim" : "Ghim";

    /// <summary>Chú giải bật lên cho nút ghim.</summary>
    public string PinButtonTooltip => IsPinned
        ? $"Bỏ ghim máy {FormattedId}"
        : $"Ghim máy {FormattedId} lên đầu danh sách";

    /// <summary>Mốc thời gian kết nối tương đối bằng tiếng Việt (VD: Vừa xong, 15 phút trước).</summary>
    public string RelativeTimeText { get; }

    /// <summary>Dòng phụ hiển thị dưới tiêu đề (kết hợp ID, Tên máy chủ và Mốc thời gian).</summary>
    public string SubtitleText { get; }

    /// <summary>Mốc thời gian kết nối dạng chữ gọn nhẹ theo giờ địa phương.</summary>
    public string LastConnectedText { get; }

    /// <summary>Tên nhãn AutomationProperties.Name cho trình đọc màn hình.</summary>
    public string RemoveAccessibleName { get; }

    public string SelectAccessibleName { get; }

    /// <summary>Trạng thái trực tuyến của máy đối tác.</summary>
    public bool IsOnline
    {
        get => _isOnline;
        set
        {
            // OnlineStatusTooltip derives from _isOnline, so bindings must be told it changed.
            // This is raised only on a real status flip.
            if (SetProperty(ref _isOnline, value))
            {
                OnPropertyChanged(nameof(OnlineStatusTooltip));
            }
        }
    }

    /// <summary>Chú giải tooltip trạng thái kết nối.</summary>
    public string OnlineStatusTooltip => _isOnline
        ? "Đang trực tuyến trên Máy chủ Relay"
        : "Ngoại tuyến hoặc chưa kết nối Máy chủ Relay";

    /// <summary>Cờ xác định trạng thái sửa bí danh trực tiếp inline.</summary>
    public bool IsEditingAlias
    {
        get => _isEditingAlias;
        set => SetProperty(ref _isEditingAlias, value);
    }

    /// <summary>Nội dung nháp nhập bí danh mới của người dùng.</summary>
    public string AliasDraft
    {
        get => _aliasDraft;
        set => SetProperty(ref _aliasDraft, value);
    }

    /// <summary>Lệnh điền ID kết nối nhanh vào ô đầu vào chính.</summary>
    public RelayCommand SelectCommand { get; }

    /// <summary>Lệnh kết nối tới ID tương ứng.</summary>
    public RelayCommand ConnectCommand { get; }

    /// <summary>Lệnh ghim hoặc bỏ ghim máy chủ.</summary>
    public RelayCommand TogglePinCommand { get; }

    public RelayCommand BeginEditAliasCommand { get; }
    public RelayCommand SaveAliasCommand { get; }
    public RelayCommand CancelEditAliasCommand { get; }

    /// <summary>Lệnh xóa mục ID tương ứng khỏi danh sách gần đây.</summary>
    public RelayCommand RemoveCommand { get; }

    /// <summary>Chuyển đổi mốc UTC thời gian thực thành dạng chữ Tiếng Việt thoại tự nhiên (VD: Vừa xong, 5 phút trước).</summary>
    public static string FormatRelativeTimeVietnamese(DateTimeOffset timestampUtc, DateTimeOffset nowUtc)
    {
        // A timestamp ahead of nowUtc gives a negative diff, which falls into "Vừa xong".
        var diff = nowUtc - timestampUtc;

        if (diff < TimeSpan.FromSeconds(45))
        {
            return "Vừa xong";
        }

        if (diff < TimeSpan.FromHours(1))
        {
            // Truncation can yield 0 for 45–59 seconds, so at least 1 is shown. For example, 50 s
            // gives "1 phút trước".
            var minutes = Math.Max(1, (int)diff.TotalMinutes);
            return $"{minutes} phút trước";
        }

        if (diff < TimeSpan.FromHours(24))
        {
            // Values are truncated, not rounded: 89 minutes gives "1 giờ trước".
            var hours = Math.Max(1, (int)diff.TotalHours);
            return $"{hours} giờ trước";
        }

        if (diff < TimeSpan.FromDays(7))
        {
            var days = Math.Max(1, (int)diff.TotalDays);
            return $"{days} ngày trước";
        }

        // Seven days or older shows an absolute local date, in the same format as
        // LastConnectedText.
        return timestampUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
    }

    private void BeginEditAlias()
    {
        AliasDraft = CustomAlias ?? HostDisplayName ?? string.Empty;
        IsEditingAlias = true;
    }

    private void CommitAlias()
    {
        // CustomAlias is read-only, so a saved alias changes the title only through a new item.
        // The draft is passed untrimmed and may be empty.
        IsEditingAlias = false;
        _saveAliasAction(NormalizedId, _aliasDraft);
    }

    private void CancelEditAlias()
    {
        IsEditingAlias = false;
        // Resets the draft so abandoned text does not linger in the bound editor.
        AliasDraft = CustomAlias ?? HostDisplayName ?? string.Empty;
    }
}
