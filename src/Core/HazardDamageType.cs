namespace WorldCataclysms.Core { internal enum HazardDamageType{Lightning,Poison,Fire,Blunt,Frost,Spirit} }
