/*
 * Lists four API targets numbered 0 to 3 in declaration order, so Production is the default value.
 */
namespace Service.Configuration.Enums {
    public enum usConnectApiTypes {
        Production,
        Testing,
        CA_Production,
        CA_Testing
    }
}
