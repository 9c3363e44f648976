/*
 * Shared enumerations for the game; ActionKey is a bit-flag set, so several input actions combine
 * into one value, and its Continuous member selects the held actions.
 */
namespace Regatta {
    public enum Power { None, Hurricane, Ghost, Kraken, Timber, Sharks, Whirlpool, Boots,
        Parrot, Fog, Anchor, Compass, Fish, Bomb, Wave }

    public enum HazardKind { Merchant, Kraken, Wreck, Eruption, Debris, Wave, Lightning, Geyser }

    public enum Frenzy { Calm, Rush, Moon, Vortex, Ghost }

    [System.Flags] public enum ActionKey {
        None=0, Jump=1<<0, Dive=1<<1, Use=1<<2, Boost=1<<3, Recall=1<<4, Sprint=1<<5,
        Clap=1<<6, Fire=1<<7, HoldUse=1<<8, Item=1<<9, Discard=1<<10, Bail=1<<11,
        Taunt=1<<12, Tag=1<<13, Focus=1<<14, Patch=1<<15,
        /// <summary>Bits 16–23 carry the look pitch in a LAN command frame, not actions.</summary>
        Look=0xFF<<16,
        Grapple=1<<24,
        /// <summary>
        /// Masking a combination, e.g. (Jump | Sprint) &amp; Continuous, leaves only Sprint, the
        /// held action among those pressed.
        /// </summary>
        Continuous = Sprint | HoldUse | Focus,
    }

    // Game modes
    public enum Mode { Race, GrandPrix, Afloat, Treasure, Trial, Chaos, Battle }
}
