using SydeVex.Mobil.Data;

namespace SydeVex.Mobil.Services;

/// <summary>
/// Outcome of a firm or full sync. SyncDate is the server value and may be default.
/// </summary>
public class SyncResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime SyncDate { get; set; }
    public string Summary { get; set; } = string.Empty;
}

/// <summary>
/// Page is clamped to the range 1..TotalPages, and TotalPages is at least 1 even when Items is
/// empty.
/// </summary>
public class BildirimGecmisiPagedResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<BildirimGecmisLocal> Items { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalCount { get; set; }
    public int TotalPages { get; set; }
}

public class BildirimGecmisiLocalResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<BildirimGecmisLocal> Items { get; set; } = new();
}
