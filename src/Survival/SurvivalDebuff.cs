using System;
namespace WorldCataclysms.Survival { [Flags] internal enum SurvivalDebuff{None=0,Cold=1,Heat=2,Thirst=4,ToxicAir=8} }
