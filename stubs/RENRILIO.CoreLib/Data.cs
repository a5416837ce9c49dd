// Stand-in for RENRILIO.CoreLib's record model (RENRILIOId, RENRILIORecord, ParsingPromt and their
// enums), which no registry serves. Written from how src/ uses it; only the members src/ calls.
using System;
using System.Text;
using MongoDB.Bson;
using RENRILIO.CoreLib.Data.Enums;
using RENRILIO.CoreLib.Data.Enums.Promts;

namespace RENRILIO.CoreLib.Data
{
    /// <summary>
    /// Id of a record or an entity: a type tag and its text value (the decimal number, the Guid
    /// string or the 24-hex ObjectId).
    /// </summary>
    public readonly record struct RENRILIOId(RENRILIOId.RENRILIOIdType Type, string Value)
    {
        public enum RENRILIOIdType : byte
        {
            Number,
            Hash_MongoObjectId,
            Hash_GUID
        }

        public RENRILIOId(Guid guid) : this(RENRILIOIdType.Hash_GUID, guid.ToString()) { }

        public RENRILIOId(ObjectId objectId) : this(RENRILIOIdType.Hash_MongoObjectId, objectId.ToString()) { }

        public static implicit operator RENRILIOId(ulong id) => new(RENRILIOIdType.Number, id.ToString());

        /// <summary>
        /// The tag byte, then ObjectId's 12 bytes, Guid's 16 or the number's 8.
        /// </summary>
        public byte[] ToByteArray()
        {
            byte[] body = Type switch
            {
                RENRILIOIdType.Hash_MongoObjectId => ObjectId.Parse(Value).ToByteArray(),
                RENRILIOIdType.Hash_GUID => Guid.Parse(Value).ToByteArray(),
                _ => BitConverter.GetBytes(ulong.Parse(Value))
            };
            var result = new byte[body.Length + 1];
            result[0] = (byte)Type;
            body.CopyTo(result, 1);
            return result;
        }

        public bool TryGetGuid(out Guid guid)
        {
            guid = default;
            return Type == RENRILIOIdType.Hash_GUID && Guid.TryParse(Value, out guid);
        }
    }

    /// <summary>
    /// How a record's value and BSON are to be read; nothing in this project reads it back.
    /// </summary>
    public class ParsingPromt
    {
        public ParsingPromt(ValueContentType valueType, BsonContentType bsonType,
            ValueAContentType aType = ValueAContentType.Empty, ValueBContentType bType = ValueBContentType.Empty,
            ValueCContentType cType = ValueCContentType.Empty, ValueDContentType dType = ValueDContentType.Empty)
        {
        }
    }

    /// <summary>
    /// One node of a record tree in the electronic medical card store.
    /// </summary>
    public class RENRILIORecord
    {
        public static readonly DateTime CancellationTimeMax = DateTime.MaxValue;

        public RENRILIORecord()
        {
            Id = new RENRILIOId(Guid.NewGuid());
            HeaderId = Id;
            RootId = HeaderId;
        }

        public RENRILIORecord(BsonDocument? bsonValue, byte[]? value) : this()
        {
            BsonValue = bsonValue;
            Value = value;
        }

        public RENRILIORecord(RENRILIOId? startId, RENRILIOId headerId, BsonDocument? bsonValue, byte[]? value, RENRILIOId? rootId)
            : this(bsonValue, value)
        {
            StartId = startId;
            HeaderId = headerId;
            RootId = rootId ?? headerId;
        }

        public RENRILIORecord(RENRILIOId? startId, RENRILIOId headerId, DateTime creationTime, BsonDocument? bsonValue, byte[]? value, RENRILIOId? rootId)
            : this(startId, headerId, bsonValue, value, rootId)
        {
            CreationTime = creationTime;
        }

        public RENRILIORecord(RENRILIOId id, RENRILIOId headerId, RENRILIOId? rootId, DateTime creationTime, BsonDocument? bsonValue)
            : this(bsonValue, null)
        {
            Id = id;
            HeaderId = headerId;
            RootId = rootId ?? headerId;
            CreationTime = creationTime;
        }

        public RENRILIOId Id { get; set; }
        public RENRILIOId HeaderId { get; set; }
        public RENRILIOId? StartId { get; set; }
        public RENRILIOId? ParentId { get; set; }
        public RENRILIOId? EndId { get; set; }
        public RENRILIOId? RootId { get; set; }

        public ulong Level { get; set; }
        public RENRILIODataType Type { get; set; }
        public RENRILIODataStatus Status { get; set; } = RENRILIODataStatus.Active;
        public DateTime CreationTime { get; set; } = DateTime.UtcNow;
        public DateTime? CancellationTime { get; set; } = CancellationTimeMax;

        public ulong PatientId { get; set; }
        public ulong? DoctorId { get; set; }
        public ulong? ClinicId { get; set; }
        public ulong? DepartmentId { get; set; }

        public double? ValueA { get; set; }
        public double? ValueB { get; set; }
        public double? ValueC { get; set; }
        public double? ValueD { get; set; }
        public byte[]? Value { get; set; }
        public BsonDocument? BsonValue { get; set; }
        public ParsingPromt? ParsingPromt { get; set; }

        public string? TextValue => Value == null ? null : Encoding.UTF8.GetString(Value);

        public bool IsHeader => Id == HeaderId;

        /// <summary>
        /// A copy for a reader, with or without its BSON.
        /// </summary>
        internal RENRILIORecord Copy(bool withBson)
        {
            var copy = (RENRILIORecord)MemberwiseClone();
            copy.BsonValue = withBson ? BsonValue?.DeepClone().AsBsonDocument : null;
            return copy;
        }
    }
}

namespace RENRILIO.CoreLib.Data.Enums
{
    public enum RENRILIODataStatus
    {
        Active,
        Default = Active,
        Cancelled,
        Canceled = Cancelled,
        Completed,
        Obsolete,
        ReplacedPart
    }

    public enum RENRILIODataType
    {
        Default,
        MasterComponent,
        Component,
        Parameter,
        Fact
    }
}

namespace RENRILIO.CoreLib.Data.Enums.Promts
{
    public enum ValueContentType { Empty, UTF8Text, ObjectId }

    public enum BsonContentType { Empty, Full, Document }

    public enum ValueAContentType { Empty }

    public enum ValueBContentType { Empty }

    public enum ValueCContentType { Empty }

    public enum ValueDContentType { Empty }
}
