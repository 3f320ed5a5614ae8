/*
 * Makes the Zalmedex integration available only when the plug-in with the given id is present. It
 * loads a bridge assembly from the application folder by file path and creates its creator class
 * by reflection, without a compile-time reference. Creator and IsActive are set only when Load
 * reaches its end. Every earlier exit returns false and leaves them unchanged.
 */
using System;
using System.IO;
using System.Reflection;
using JalriMex;
using Rhino.PlugIns;

namespace Callavo.Zalmedex
{
    public static class ZalmedexBridge
    {
        static readonly Guid ZalmedexPluginId = new Guid("214a3a05-4943-4b74-be9a-09e757fbd64f");
        const string ZalmedexBridgeLibraryName = "Jenotcha.dll";
        const string ZalmedexCreatorClassName = "Callavo.Zalmedex.ZalmedexObjectCreator";

        public static bool IsActive { get; private set; }
        public static IZalmedexObjectCreator Creator { get; private set; }

        public static bool Load()
        {
            PlugIn zalmedexPlugin = PlugIn.Find(ZalmedexPluginId);
            if (zalmedexPlugin == null)
                return false;

            string bridgePath = Path.Combine(LicenseUtility.AppPath, ZalmedexBridgeLibraryName);
            // Assembly.LoadFile needs an absolute path, which Path.Combine builds from
            // LicenseUtility.AppPath.
            Assembly assembly = Assembly.LoadFile(bridgePath);
            if (assembly == null)
                return false;

            Type creatorType = assembly.GetType(ZalmedexCreatorClassName);
            if (creatorType == null)
                return false;

            // Creator is null if the type does not implement IZalmedexObjectCreator, yet IsActive is
            // still set true.
            Creator = Activator.CreateInstance(creatorType) as IZalmedexObjectCreator;
            IsActive = true;

            return true;
        }
    }
}
