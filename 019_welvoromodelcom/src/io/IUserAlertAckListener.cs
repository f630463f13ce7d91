/*
 * A callback that receives an alert's user data object.
 */
using System;

namespace welvoro.model.com.io
{
    public interface IUserAlertAckListener
    {
        void AlertNotAcknowleged(Object userData);
    }
}
