/*
 * Reads and writes hit records on a bit stream. RequestHitData and PerformHitData each begin with
 * a HitDataHeader, which embeds a HitUniqueDataBase, and then append their own fields. Every class
 * writes its fields in the order its reading constructor consumes them. Several fields use
 * explicit bit widths that must be identical on both sides. RequestHitData's layout also depends
 * on the header: an explosion location is present only when InitializationType equals 4.
 */
using Server76.Common;
using Server76.Logic.Common;
using Server76.Logic.Common.BitStream;
using System;
using System.Numerics;

namespace Server76.Logic.Data.Snapshots.Messages.Models
{
	public class RequestHitData : Common.ObjectToStringBase
	{
		public HitDataHeader HitData { get; set; }
		public float ProjectilePower { get; set; }
		public bool VATSAttack { get; set; }
		/// <summary>
		/// Defaults to zero so the property has a defined value when the stream carries no
		/// location.
		/// </summary>
		public Vector3 ExplosionLocation { get; set; } = Vector3.Zero;
		public bool VATSCritical { get; set; }
		public bool TargetWasDead { get; set; }

		public RequestHitData(BitStream reader)
        {
			HitData = new HitDataHeader(reader);
			ProjectilePower = reader.ReadFloat();
			VATSAttack = reader.ReadBit();
			// The header is read first because its InitializationType decides whether a Vector3
			// follows. For any other value the location stays Vector3.Zero, and the next bit is
			// VATSCritical.
			if(HitData.InitializationType == 4)
				ExplosionLocation = reader.ReadVector3();
			VATSCritical = reader.ReadBit();
			TargetWasDead = reader.ReadBit();

		}

		public void WriteBytes(BitStream bs)
		{
			HitData.Write(bs);
			bs.WriteFloat(ProjectilePower);
			bs.WriteBit(VATSAttack);
			// Uses the same test as the reader. A location set while InitializationType is not 4
			// is not written.
			if (HitData.InitializationType == 4)
				bs.WriteVector3(ExplosionLocation);
			bs.WriteBit(VATSCritical);
			bs.WriteBit(TargetWasDead);
		}
	}

	public class PerformHitData : Common.ObjectToStringBase
	{
		public HitDataHeader HitData {  get; set; }
		public float DamageToDisplay { get; set; }
		public float HealthDamage { get; set; }
		public float TotalDamage { get; set; }

		public float ResistedPhysicalDamage { get; set; }
		public float ResistedTypedDamage{ get; set; }
		public float TargetedLimbDamage{ get; set; }
		public float SneakAttackBonus{ get; set; }
		public int STAGGER_MAGNITUDE{ get; set; }
		public uint TimeStamp{ get; set; }
		public uint Flags{ get; set; }

		public PerformHitData(BitStream reader)
        {
			HitData = new HitDataHeader(reader);
			DamageToDisplay = reader.ReadFloat();
			HealthDamage = reader.ReadFloat();
			TotalDamage = reader.ReadFloat();
			ResistedPhysicalDamage = reader.ReadFloat();
			ResistedTypedDamage = reader.ReadFloat();
			TargetedLimbDamage = reader.ReadFloat();
			SneakAttackBonus = reader.ReadFloat();
			// ReadInt and WriteInt both receive the width argument 3. The two must stay equal, and
			// only values that fit that width survive a round trip.
			STAGGER_MAGNITUDE = reader.ReadInt(3);
			TimeStamp = reader.ReadUInt32();
			Flags = reader.ReadUInt32();
		}

        public PerformHitData() {}

        public void Write(BitStream bs)
		{
			HitData.Write(bs);
			bs.WriteFloat(DamageToDisplay);
			bs.WriteFloat(HealthDamage);
			bs.WriteFloat(TotalDamage);
			bs.WriteFloat(ResistedPhysicalDamage);
			bs.WriteFloat(ResistedTypedDamage);
			bs.WriteFloat(TargetedLimbDamage);
			bs.WriteFloat(SneakAttackBonus);
			bs.WriteInt(STAGGER_MAGNITUDE, 3);
			bs.WriteUInt32(TimeStamp);
			bs.WriteUInt32(Flags);
		}
	}

	public class HitDataHeader : Common.ObjectToStringBase
	{
		public uint TargetRefIndex { get; set; }
		public uint WeaponServerID { get; set; }
		public uint AttackerRefIndex { get; set; }
		public uint ProjectileRefIndex { get; set; }
		public byte InitializationType { get; set; }
		public uint HitEffectID { get; set; }
		public uint EquipIndex { get; set; }
		public HitUniqueDataBase UniqueData { get; set; }
		public byte FireID { get; set; }
		public bool PredictedKill { get; set; }

		/// <summary>
		/// Leaves UniqueData null. Write calls UniqueData.Write, so UniqueData must be assigned
		/// before serializing a hand-built header.
		/// </summary>
		public HitDataHeader() { }

        public HitDataHeader(BitStream reader)
        {
			TargetRefIndex = reader.ReadUInt32();
			WeaponServerID = reader.ReadUInt32();
			AttackerRefIndex = reader.ReadUInt32();
			ProjectileRefIndex = reader.ReadUInt32();
			// The width comes from GetBitSizeForMaxValue(7, 23), and Write repeats the same call.
			// Changing the arguments on only one side would shift every later field.
			InitializationType = reader.ReadByte(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(7, 23));
			HitEffectID = reader.ReadUInt32();
			EquipIndex = reader.ReadUInt32();
			UniqueData = new HitUniqueDataBase(reader);
			FireID = reader.ReadByte();
			PredictedKill = reader.ReadBit();
		}

		public void Write(BitStream bs)
		{
			bs.WriteUInt32(TargetRefIndex);
			bs.WriteUInt32(WeaponServerID );
			bs.WriteUInt32(AttackerRefIndex );
			bs.WriteUInt32(ProjectileRefIndex );
			bs.WriteByte(InitializationType, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(7, 23));
			bs.WriteUInt32(HitEffectID);
			bs.WriteUInt32(EquipIndex);
			UniqueData.Write(bs);
			bs.WriteByte(FireID);
			bs.WriteBit(PredictedKill);
		}
	}

	public class HitUniqueDataBase : Common.ObjectToStringBase
	{
		public Server76.Common.Common.LimbEnum LIMB_ENUM { get; set; }
		public byte AckIndex { get; set; }

		public HitUniqueDataBase() { }

		public HitUniqueDataBase(BitStream reader)
        {
			// The limb enum's width comes from GetBitSizeForMaxValue(26, 23), and the identical
			// call in Write keeps reader and writer aligned.
			LIMB_ENUM = reader.ReadEnum<Server76.Common.Common.LimbEnum>(Server76.Common.Common.Exponents.GetBitSizeForMaxValue(26, 23));
			AckIndex = reader.ReadByte();
		}

		public void Write(BitStream br)
		{
			br.WriteEnum<Server76.Common.Common.LimbEnum>(LIMB_ENUM, Server76.Common.Common.Exponents.GetBitSizeForMaxValue(26, 23));
			br.WriteByte(AckIndex);
		}
	}

	/// <summary>
	/// Lays out the base unique data followed by a 32-bit timestamp. HitDataHeader embeds
	/// HitUniqueDataBase rather than this type, so the two layouts are not interchangeable.
	/// </summary>
	public class HitUniqueData : Common.ObjectToStringBase
	{
		public HitUniqueDataBase UniqueDataBase { get; set; }
		public uint TimeStamp { get; set; }

        public HitUniqueData(BitStream reader)
        {
			UniqueDataBase = new HitUniqueDataBase(reader);
			TimeStamp = reader.ReadUInt32();
		}

		public void Write(BitStream br)
		{
			UniqueDataBase.Write(br);
			br.WriteUInt32(TimeStamp);
		}
	}
}
