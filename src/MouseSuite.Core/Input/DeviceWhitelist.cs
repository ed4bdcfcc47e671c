using Dapper;
using Microsoft.Data.Sqlite;
using Serilog;

namespace MouseSuite.Core.Input;

/// <summary>
/// The devices whose presses may trigger the menu, as USB vendor and product ids in the
/// <c>device_whitelist</c> table of the shared database. An empty list allows every device.
/// </summary>
public sealed class DeviceWhitelist
{
    private readonly string _dbPath;
    private readonly ILogger _logger;
    private volatile HashSet<(int VendorId, int ProductId)> _allowed = [];

    public DeviceWhitelist(string dbPath, ILogger logger)
    {
        _dbPath = dbPath;
        _logger = logger.ForContext<DeviceWhitelist>();
    }

    /// <summary>Reads the allowed devices, creating the table if it is absent.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        _allowed = await Task.Run(() =>
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
            using var connection = new SqliteConnection($"Data Source={_dbPath};Pooling=False");
            connection.Open();
            connection.Execute("CREATE TABLE IF NOT EXISTS device_whitelist (vendor_id INTEGER NOT NULL, product_id INTEGER NOT NULL, PRIMARY KEY (vendor_id, product_id))");
            return connection
                .Query<(long VendorId, long ProductId)>("SELECT vendor_id, product_id FROM device_whitelist")
                .Select(row => ((int)row.VendorId, (int)row.ProductId))
                .ToHashSet();
        }, cancellationToken);

        _logger.Information("Device whitelist loaded. DeviceCount={DeviceCount}", _allowed.Count);
    }

    /// <summary>True when the list is empty or names the device.</summary>
    public bool IsAllowed(int vendorId, int productId)
    {
        var allowed = _allowed;
        return allowed.Count == 0 || allowed.Contains((vendorId, productId));
    }
}
