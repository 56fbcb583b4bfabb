/*
 * Holds the settings for this server's sector, read from a YAML file by the plugin at startup. The
 * property defaults are what gets written when no file exists yet. Host, Port and EncryptionKey
 * are used to reach the controller, and the sector fields are sent to it on connect.
 */
using System.Diagnostics.CodeAnalysis;
using MideRio.DatabaseEntities;

namespace MideRio.Torch;

public class MideRioConfig
{
    public string           Host                   { get; set; } = "127.0.0.1";
    public ushort           Port                   { get; set; } = 4725;
    public string           EncryptionKey          { get; set; } = "Controller key goes here";
    /// <summary>
    /// A new GUID is generated each time a config is constructed, so a freshly written file gets a
    /// random sector name.
    /// </summary>
    public string           SectorName             { get; set; } = Guid.NewGuid().ToString();
    public bool             ReplaceControllerData  { get; set; }
    public SerializedVector3D SectorCenter           { get; set; } = new ();
    public double           TransferWarningDistance { get; set; } = 1000;
    public bool             DisplayTransferWarningMessage { get; set; } = true;
    public string           ConnectionAddress      { get; set; } = "127.0.0.1:27016";
    public int              SectorId               { get; set; }
    public float            SectorRadius           { get; set; }
    public string           SectorGroup            { get; set; } = "";
    public bool             EconomyMasterSector    { get; set; }
    public bool             IsLobbySector          { get; set; }
    public bool             EnableMatchmakingListing { get; set; } = true;
    public bool             EnableSuitSpawning     { get; set; } = false;
}
