/*
 * Defines the enumerations shared across the assistant. Name attributes give the text read back
 * through GetEnumToName, used for labels and launcher arguments. XmlEnum attributes fix the text
 * that XmlSerializer writes and reads for BroadcastType.
 */
using System;
using System.Xml.Serialization;

namespace Ixtevik.XitAssistant.Common
{
    /// <summary>
    /// 放送種別
    /// </summary>
    public enum BroadcastType : ushort
    {
        /// <summary>
        /// An empty XmlEnum name means None is written as an empty element, and an empty element
        /// reads back as None.
        /// </summary>
        [Name("None")]
        [XmlEnum(Name = "")]
        None = 0,

        /// <summary>
        /// The Name text and the XML text differ here: Preview(BroadcastType, uint) builds "Preview
        /// TD 101" from Name, while XML requests carry "TR", which ChannelInfo.ConvertToServiceInfo
        /// maps back to TD.
        /// </summary>
        [Name("TD")]
        [XmlEnum(Name = "TR")]
        TD = 1,

        [Name("BS")]
        [XmlEnum(Name = "BS")]
        BS = 2,

        [Name("CS")]
        [XmlEnum(Name = "CS")]
        CS = 4,
    }

    /// <summary>
    /// 命令の種類
    /// </summary>
    public enum OrderType
    {
        /// <summary>
        /// Several Name texts (RsvList, EPG, RecList, Standby, StartDirectRec, StopRec) match the
        /// order strings that XitController.ExecuteOrder switches on.
        /// </summary>
        [Name("Unclassifiable")]
        Unclassifiable = 0,
        [Name("Preview")]
        Preview = 1,
        [Name("Standby")]
        Standby = 2,
        [Name("Broadcast")]
        Broadcast = 3,
        [Name("Service")]
        Service = 4,
        [Name("EPG")]
        EPG = 5,
        [Name("RecList")]
        RecList = 6,
        [Name("RsvList")]
        RsvList = 7,
        [Name("Ranking")]
        Ranking = 8,
        [Name("Recommend")]
        Recommend = 9,
        [Name("StartDirectRec")]
        StartDirectRec = 10,
        [Name("StopRec")]
        StopRec = 11,
        [Name("ReservationRanking")]
        ReservationRanking = 12,
    }

    /// <summary>
    /// ランキングの種類
    /// </summary>
    public enum RankingType
    {
        Preview = 0,
        Reservation = 1,
    }

    /// <summary>
    /// 処理結果
    /// </summary>
    public enum ReturnCode
    {
        OK = 0,
        Failed = 1,
        Timeout = 2,
        Cancelled = 3,
        FailedToAnalyzeOrder = 4,
        NotSupportedOrder = 5,
        NoService = 6,
    }

    /// <summary>
    /// 呼びかけの言葉
    /// </summary>
    [Flags]
    public enum TriggerWords
    {
        /// <summary>
        /// Values are distinct powers of two, so with Flags several trigger words combine, e.g. Xit
        /// | NeXit == 5; only a single member has a Name field for GetEnumToName to read.
        /// </summary>
        [Name("サイト")]
        Xit = 1,
        [Name("Hey、サイト")]
        HeyXit = 2,
        [Name("ねぇ、サイト")]
        NeXit = 4,
        [Name("なぁ、サイト")]
        NaXit = 8,
        [Name("Hello、サイト")]
        HelloXit = 16,
    }

    /// <summary>
    /// 表示する画面の種類
    /// </summary>
    public enum WindowType
    {
        /// <summary>
        /// ShowWindow maps every member but Preview to a launcher argument; Preview goes through
        /// the separate Preview methods.
        /// </summary>
        Preview = 0,
        EPG = 1,
        RecordList = 2,
        ReservationList = 3,
        Standby = 4,
    }
}
