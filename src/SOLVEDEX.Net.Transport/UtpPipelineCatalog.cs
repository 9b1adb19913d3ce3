/*
 * Lists the five pipelines a driver needs and the stage kind each must use. GetByOrdinal holds the
 * only table, numbered 0 to Count − 1, and Get maps an id onto that table, so every lookup yields
 * the same id and kind pairs. The plan walks the ordinals, so pipelines are built in this order.
 */
using System;

namespace SOLVEDEX.Net.Transport
{
    public enum UtpPipelineId
    {
        /// <summary>
        /// Zero is the enum's default value; it is not in the catalog, and Get rejects it.
        /// </summary>
        Invalid = 0,
        ControlReliable = 1,
        CommandStream = 2,
        SnapshotStream = 3,
        EventStream = 4,
        TimeStream = 5
    }

    public enum UtpPipelineStageKind
    {
        /// <summary>
        /// Zero is the default value and is never given to any descriptor.
        /// </summary>
        Invalid = 0,
        ReliableSequenced = 1,
        UnreliableSequenced = 2
    }

    public readonly struct UtpPipelineDescriptor
    {
        public UtpPipelineId Id { get; }
        public UtpPipelineStageKind StageKind { get; }

        internal UtpPipelineDescriptor(
            UtpPipelineId id,
            UtpPipelineStageKind stageKind)
        {
            Id = id;
            StageKind = stageKind;
        }
    }

    public static class UtpPipelineCatalog
    {
        /// <summary>
        /// Must equal the number of cases in GetByOrdinal, since the plan loops from 0 to Count − 1
        /// and any ordinal outside those cases throws.
        /// </summary>
        public const int Count = 5;

        public static UtpPipelineDescriptor GetByOrdinal(int ordinal)
        {
            switch (ordinal)
            {
                case 0:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.ControlReliable,
                        UtpPipelineStageKind.ReliableSequenced);
                case 1:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.CommandStream,
                        UtpPipelineStageKind.UnreliableSequenced);
                case 2:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.SnapshotStream,
                        UtpPipelineStageKind.UnreliableSequenced);
                case 3:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.EventStream,
                        UtpPipelineStageKind.UnreliableSequenced);
                case 4:
                    return new UtpPipelineDescriptor(
                        UtpPipelineId.TimeStream,
                        UtpPipelineStageKind.UnreliableSequenced);
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(ordinal),
                        ordinal,
                        "Unknown pipeline ordinal.");
            }
        }

        /// <summary>
        /// Only the five named ids resolve, and Invalid or any other cast integer throws. For
        /// example, Get(EventStream) returns the descriptor at ordinal 3, whose kind is
        /// UnreliableSequenced.
        /// </summary>
        public static UtpPipelineDescriptor Get(UtpPipelineId id)
        {
            switch (id)
            {
                case UtpPipelineId.ControlReliable:
                    return GetByOrdinal(0);
                case UtpPipelineId.CommandStream:
                    return GetByOrdinal(1);
                case UtpPipelineId.SnapshotStream:
                    return GetByOrdinal(2);
                case UtpPipelineId.EventStream:
                    return GetByOrdinal(3);
                case UtpPipelineId.TimeStream:
                    return GetByOrdinal(4);
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(id),
                        id,
                        "Unknown pipeline id.");
            }
        }
    }
}
