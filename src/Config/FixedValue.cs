namespace WorldCataclysms.Config { public sealed class FixedValue<T>{public T Value {get;}public FixedValue(T value){Value=value;}} }
