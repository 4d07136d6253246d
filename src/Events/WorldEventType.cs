namespace WorldCataclysms.Events { public enum WorldEventType{Thunderstorm,ToxicFog,MagicalAurora,MeteorShower,Tsunami,Hurricane,Blizzard,DustStorm} }
