// Namespaces that effect files name in a using line and use nothing from.
namespace rhyme.rar {
}
namespace rhyme.gfl {
}
namespace P31 {
}
namespace PRJUtil {
}
