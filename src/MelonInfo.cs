using MelonLoader;

[assembly: MelonInfo(typeof(TimeFreezeMod.TimeFreezeController), "TimeFreeze", "1.0.0", "TimeFreeze developers")]
