/*
 * Holds a saved entity's database record, whose 3D point is stored as geometry and exposed to JSON
 * and protobuf only through a vector copy.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using NetTopologySuite.Geometries;
using ProtoBuf;

namespace MideRio.DatabaseEntities;

[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SavedEntityInfo
{
    [Key]
    public Guid Id { get; set; }

    [NotMapped]
    public SerializedVector3D PositionVec
    {
        // Yields null when no point is set; otherwise each read builds a new vector.
        get => Position is null ? null! : new()
        {
            X = Position.X,
            Y = Position.Y,
            Z = Position.Z,
        };
        // Setting replaces the stored point, so edits to a returned vector are not saved.
        set => Position = new Point(value.X, value.Y, value.Z);
    }

    [Column(TypeName = "geometry (pointz)")]
    [JsonIgnore, ProtoIgnore]
    public Point Position { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string Type { get; set; } = null!;
    public long Owner { get; set; }
    public long Version { get; set; }
    public DateTime TimeStamp { get; set; }
    public Guid S3Id { get; set; }
}
