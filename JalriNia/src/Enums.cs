/*
 * Declares named value sets shared across the program: animal kinds, motions and motion events,
 * ground footings, biomes, sound recordings, scene element kinds, walk controls and scene depth
 * layers. They carry no behavior of their own.
 */
namespace JalriNia {
    enum AnimalKind {
        Fox, RedPanda, Ferret, Koala, Squirrel, Hedgehog, Cat, FireElemental
    }
    enum AnimalMotion { Stand, Walk, Jump, Sleep }
    /// <summary>
    /// None is the zero value, so a default MotionEvent is None.
    /// </summary>
    enum MotionEvent { None, Step, Jump, Land }
    enum Footing {
        Grass, Wood, Shallows, Leaves, Snow, Gravel, Slate, WetSand, Sand, Petals,
        Marble, HollowStone, FlowerSoil
    }
    enum Biome {
        Coast, Lake, Flowers, Railway, Birch, Maple, Sakura, Bamboo, Cave, Snow,
        Clouds, Dunes
    }
    /// <summary>
    /// Count sits last, so its value, 23, equals the number of recordings listed before it.
    /// </summary>
    enum Recording {
        Sea, Surf, Gulls, Creek, SmallCreek, Leaves, ColdWind, DesertWind, Sand,
        CaveDrips, CaveSparse, CaveBed, Night, Chimes, BusMoving, BusArrival, Chat,
        StepA, StepB, StepC, StepD, Takeoff, Touchdown,
        Count
    }
    enum ElementKind {
        Mountain, Mesa, Tree, Pine, Birch, Plant, Arch, Cottage, Barn, Tower, Windmill, Watermill,
        Dock, Fence, Lamp, WaterSound, WoodsSound, WindSound, MotorSound, StepSound, JumpSound,
        LandSound, BiomeProp, Signature, Foreground
    }

    enum WalkControl { None, Left, Pause, Right, Jump }

    enum SceneDepth { Background, Roadside, Foreground }
}
