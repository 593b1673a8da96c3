/*
 * Started through Start; it signals product updates, reboots and soft reboots through events and
 * exposes an activation code.
 */
using System;

namespace Service.Middleware
{
    public interface IMiddlewareService
    {
        event EventHandler ProductUpdate;
        event EventHandler Reboot;
        event EventHandler SoftReboot;

        string ActivationCode { get; }

        void Start();
    }
}
