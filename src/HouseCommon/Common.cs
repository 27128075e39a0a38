/*
 * Declares delegate signatures for string callbacks, tasks that take an object array and return an
 * object, and notifications that receive a finished Task.
 */
using System.Timers;
using System.Web;
using System.Security.Cryptography;
using HouseClient;
using System.Data.SQLite;
using System.Data.Common;

namespace HouseCommon
{
    public delegate void StringHandler(string info);
    public delegate object TaskHandler(object[] args);
    public delegate void TaskFinishHandler(Task task);
}
