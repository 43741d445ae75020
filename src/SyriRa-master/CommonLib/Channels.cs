/*
 * Models devices, their channels and channel entities as a tree of units. Each unit holds its own
 * GUID and its parent's GUID, so the tree is linked by reference rather than by containment. Each
 * constructor sets DataType: COMP_INFO for a component, CH_INFO for a channel and ENTITY for an
 * entity, so a receiver can tell what a BaseObj is without a type test. Components and entities
 * are all built with channel type CAMERA; only BaseChannel takes the channel type from its caller.
 */
using System;
using System.Collections.Generic;

namespace CommonLib
{
    public abstract class BaseObj
    {
        /// <summary>
        /// Only the derived constructors set this; a unit built through BaseUnit directly keeps the
        /// enum's default.
        /// </summary>
        public DATA_TYPE DataType { get; protected set; }
    }

    public class BaseUnit : BaseObj
    {
        public Guid Uuid { get; set; }
        public Guid ParentUuid { get; set; }
        public CHANNEL_TYPE ChannelType { get; set; }

        public BaseUnit(Guid uuid, Guid parentUuid, CHANNEL_TYPE nChannelType)
        {
            Uuid = uuid;
            ParentUuid = parentUuid;
            ChannelType = nChannelType;
        }
    }

    // a device: camera, encoder or recorder
    public class BaseComponent : BaseUnit
    {
        public TimeZoneObj m_TimeZone = new TimeZoneObj();

        /// <summary>
        /// A component is a root of the tree: its parent GUID is Guid.Empty.
        /// </summary>
        public BaseComponent(Guid uuid)
            : base(uuid, Guid.Empty, CHANNEL_TYPE.CAMERA)
        {
            DataType = DATA_TYPE.COMP_INFO;
        }
    }
}

namespace CommonLib.Channels
{
    public class BaseChannel : BaseUnit
    {
        public ENTITY_CAPABILITY Capability;

        public BaseChannel(Guid uuid, Guid parentUuid, CHANNEL_TYPE nChannelType)
            : base(uuid, parentUuid, nChannelType)
        {
            DataType = DATA_TYPE.CH_INFO;
        }
    }

    public class Camera : BaseChannel
    {
        public bool m_bAudioOn;

        public Camera(Guid uuid, Guid parentUuid)
            : base(uuid, parentUuid, CHANNEL_TYPE.CAMERA)
        {
        }
    }
}

namespace CommonLib.Channels.Entities
{
    public class BaseEntity : BaseUnit
    {
        public ENTITY_TYPE Type;

        public BaseEntity(Guid uuid, Guid parentUuid, ENTITY_TYPE nType)
            : base(uuid, parentUuid, CHANNEL_TYPE.CAMERA)
        {
            DataType = DATA_TYPE.ENTITY;
            Type = nType;
        }
    }

    public class LiveVideoEntity : BaseEntity
    {
        public LiveVideoEntity(Guid uuid, Guid parentUuid)
            : base(uuid, parentUuid, ENTITY_TYPE.LIVEVIDEO)
        {
        }
    }

    public class PlaybackVideoEntity : BaseEntity
    {
        public uint m_nSpeedCap;        // bits 0-7 forward 1x..128x, bits 8-15 reverse 1x..128x

        public PlaybackVideoEntity(Guid uuid, Guid parentUuid)
            : base(uuid, parentUuid, ENTITY_TYPE.PLAYBACKVIDEO)
        {
        }
    }
}
