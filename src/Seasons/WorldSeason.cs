namespace WorldCataclysms.Seasons { public enum WorldSeason{Unknown,Spring,Summer,Fall,Winter} }
