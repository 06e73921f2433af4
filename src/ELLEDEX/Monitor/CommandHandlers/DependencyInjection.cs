/*
 * Sets up an Autofac container for the command-handler layer: wrappers over file, path and
 * registry access, the automation services, session and working-directory helpers, and the command
 * and variable handlers. Shared helpers are registered as single instances, so all handlers
 * resolved from one container share them. Command handlers come from the two handler lists on
 * CommandHandler. Each is keyed by the command in its CommandHandlerAttribute, while variable
 * handlers are keyed by a GetVariableActionType value. Callers then resolve a handler by its key
 * rather than by its concrete type.
 */
using System;
using System.Reflection;
using Autofac;
using Cassia;
using ELLEDEX.Monitor.CommandHandlers.Automation;
using ELLEDEX.Monitor.CommandHandlers.Automation.GetVariableHandlers;
using ELLEDEX.Monitor.CommandHandlers.Automation.Services;
using ELLEDEX.Monitor.CommandHandlers.Management.OperatingSystem.Session;
using ELLEDEX.Monitor.CommandHandlers.Utils;
using ELLEDEX.Monitor.Types;
using ELLEDEX.Monitor.Types.Automation.Enums;
using SystemInterface.IO;
using SystemInterface.Microsoft.Win32;
using SystemWrapper.IO;
using SystemWrapper.Microsoft.Win32;


namespace ELLEDEX.Monitor.CommandHandlers
{
  public class DependencyInjection : Autofac.Module
  {
    /// <summary>
    /// Autofac calls Load when this module is passed to ContainerBuilder.RegisterModule, so
    /// construction needs no arguments.
    /// </summary>
    public DependencyInjection()
    {
    }

    protected override void Load(ContainerBuilder builder)
    {
      // Each helper only adds registrations and nothing is resolved until the container is built,
      // so the order of these calls does not change which service maps to which type.
      RegistersBase(builder);
      RegisterAutomations(builder);
      RegisterCommandHandlersDependency(builder);
      RegisterAutomationCommandHandler(builder);
    }

    private static void RegistersBase(ContainerBuilder builder)
    {
      builder.RegisterType<FileWrap>().As<IFile>().SingleInstance();
      builder.RegisterType<PathWrap>().As<IPath>().SingleInstance();
      builder.RegisterType<RegistryWrap>().As<IRegistry>().SingleInstance();
      builder.RegisterType<FileInfoFactory>().As<IFileInfoFactory>().SingleInstance();
    }

    private static void RegisterAutomations(ContainerBuilder builder)
    {
      // Each service is read from AutomationServices once, when Load runs, and that same object is
      // returned on every resolution.
      builder.RegisterInstance(AutomationServices.FileService).As<IFileService>().SingleInstance();
      builder.RegisterInstance(AutomationServices.ProcessService).As<IProcessService>().SingleInstance();
      builder.RegisterInstance(AutomationServices.RegistryService).As<IRegistryService>().SingleInstance();
      builder.RegisterInstance(AutomationServices.RegistryReader).As<IRegistryReader>().SingleInstance();

      builder.RegisterType<CpuArchitectureProvider>().As<ICpuArchitectureProvider>().SingleInstance();
      builder.RegisterType<UserSessionsAccessor>().As<IUserSessionsAccessor>().SingleInstance();
    }
    

    private static void RegisterCommandHandlersDependency(ContainerBuilder builder)
    {
      // Handlers that take IWorkingDir or IFileInfoHelper all receive the same object, so any
      // state it holds is seen by every handler.
      builder.RegisterType<WorkingDir>().As<IWorkingDir>().SingleInstance();
      builder.RegisterType<WorkingDirFileInfoHelper>().As<IFileInfoHelper>().SingleInstance();
      builder.RegisterType<UserSessionManagerWrap>().As<IUserSessionManager>().SingleInstance();
      builder.RegisterType<TerminalServicesManager>().As<ITerminalServicesManager>().SingleInstance();
    }

    private static void RegisterAutomationCommandHandler(ContainerBuilder builder)
    {
      // If a listed type lacks CommandHandlerAttribute, GetCustomAttribute returns null and
      // reading attribute.Command throws, which stops the container setup.
      foreach(Type type in CommandHandler.AllTrackableHandlers)
      {
        var attribute = type.GetCustomAttribute<CommandHandlerAttribute>();
        // No lifetime is set, so Autofac creates a new handler on each resolution; if two types
        // share a Command key, resolving that key returns the one registered last.
        builder.RegisterType(type).Keyed<TrackableCommandHandlerBase>(attribute.Command);
      }

      foreach(Type type in CommandHandler.AllStandardHandlers)
      {
        var attribute = type.GetCustomAttribute<CommandHandlerAttribute>();
        // Standard handlers are resolved as ICommandHandler under their command key, separately
        // from the trackable ones above, even if the key values coincide.
        builder.RegisterType(type).Keyed<ICommandHandler>(attribute.Command);
      }

      // Each action type maps to one concrete handler, resolvable only as GetVariableHandlerBase
      // under that key; for example, GetVariableActionType.FileSize yields a new FileSize.
      builder
        .RegisterType<CheckProcessRunning>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.CheckProcessRunning);

      builder
        .RegisterType<CheckRegistryKeys>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.CheckRegistryKeys);

      builder
        .RegisterType<CheckServiceRunning>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.CheckServiceRunning);

      builder
        .RegisterType<FileContains>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.FileContains);

      builder
        .RegisterType<FileExists>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.FileExists);

      builder
        .RegisterType<FileSize>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.FileSize);

      builder
        .RegisterType<FileTimeStamp>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.FileTimestamp);

      builder
        .RegisterType<FileVersion>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.FileVersion);

      builder
        .RegisterType<GetCpuArchitecture>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.GetCpuArchitecture);

      builder
        .RegisterType<IsUserActive>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.IsUserActive);

      builder
        .RegisterType<IsUserConfirmed>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.IsUserConfirmed);

      builder
        .RegisterType<IsUserLoggedIn>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.IsUserLoggedIn);

      builder
        .RegisterType<GetRegistryValue>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.GetRegistryValue);

      builder
        .RegisterType<Is64BitOs>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.Is64BitOs);

      builder
        .RegisterType<FileContentHandler>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.FileContents);

      builder
        .RegisterType<GetAgentWorkingDirectory>()
        .Keyed<GetVariableHandlerBase>(GetVariableActionType.AgentWorkingDir);
    }
  }
}
