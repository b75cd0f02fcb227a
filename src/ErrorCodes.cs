/*
 * Names Windows system error codes, mostly network-connection failures, so raw integer results can
 * be compared by name.
 */
namespace Deployment
{
    enum ErrorCodes
    {   
        NO_ERROR = 0,
        ERROR_ACCESS_DENIED = 5,
        ERROR_BAD_NET_NAME = 67,
        ERROR_INVALID_PASSWORD = 86,
        ERROR_OPEN_FILES = 2401,
        ERROR_NO_NETWORK = 1222,
        ERROR_DEVICE_ALREADY_REMEMBERED = 1202,
        ERROR_NO_NET_OR_BAD_PATH = 1203
    }

}
