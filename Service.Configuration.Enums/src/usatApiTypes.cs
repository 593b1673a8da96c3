/*
 * Lists two API targets: Production, which is 0 and the default value, and Sandbox, which is 1.
 */
namespace Service.Configuration.Enums {
    public enum usatApiTypes {
        Production,
        Sandbox
    }
}
