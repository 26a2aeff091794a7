/*
 * Generates, compiles and caches, at run time, two classes for a service interface: an adapter
 * that wraps a real implementation and turns numbered requests with byte-array arguments into
 * calls on it, and a proxy that implements the interface and turns each call into such a request.
 * GetInterfaceAdapterType and GetInterfaceProxyType first check their cache, then look for a
 * marked class among the loaded assemblies, and only then build one with CodeDOM and the C#
 * compiler. Member ids are positions in name-sorted order, and both generators must number members
 * and place argument slots by the same rules for the two classes to work together.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace Styx.Net.Services.Infrastructure
{
  /// <summary>
  /// All state sits in static fields, so a built adapter or proxy type is reused by every later
  /// request for the same interface within the application domain.
  /// </summary>
  internal static class InterfaceManager
  {
    #region Private members

    /// <summary>
    /// Writes a compile unit as C# source to a file. The name is a format string whose {0} receives
    /// the provider's extension, which has no leading dot, so "Adapter.{0}" becomes "Adapter.cs".
    /// The StreamWriter opens with append set to false, so an existing file of that name is
    /// replaced.
    /// </summary>
    static private void CreateCodeFile( CodeCompileUnit codeUnit, string name )
    {
      CSharpCodeProvider provider = new CSharpCodeProvider();

      // Build the source file name with the appropriate language extension.
      String sourceFile = String.Format( name, provider.FileExtension );

      // Create a TextWriter to a StreamWriter to the output file.
      using ( IndentedTextWriter tw = new IndentedTextWriter( new StreamWriter( sourceFile, false ), "  " ) )
      {
        // Generate source code using the code generator.
        CodeGeneratorOptions options = new CodeGeneratorOptions();
        // Blank lines between members, "C" bracing with each brace on its own line, and a
        // two-space indent only shape the text; they do not change what the source compiles to.
        options.BlankLinesBetweenMembers = true;
        options.BracingStyle = "C";
        options.IndentString = "  ";


        // Generation runs while the writer is open, and the using block disposes the writer
        // afterwards, so the file is closed even when generation throws.
        provider.GenerateCodeFromCompileUnit( codeUnit, tw, options );

        // Close the output file.
        tw.Flush();
        tw.Close();
      }
    }

    /// <summary>
    /// Returns the type's name spelled as C# source, needed where a name is pasted into raw source
    /// text rather than passed as a CodeTypeReference. For a generic type it cuts the definition's
    /// full name at the backtick and recurses into each argument: Dictionary&lt;string,
    /// List&lt;int&gt;&gt; has the definition name "System.Collections.Generic.Dictionary`2" and
    /// gives "System.Collections.Generic.Dictionary&lt;System.String,
    /// System.Collections.Generic.List&lt;System.Int32&gt;&gt;".
    /// </summary>
    static private string GetTypeName( Type type )
    {
      // A nested type's FullName joins it to its declaring type with '+', which C# writes as '.'.
      if ( !type.IsGenericType )
        return type.FullName.Replace( '+', '.' );

      StringBuilder sb = new StringBuilder();

      sb.Append( type.GetGenericTypeDefinition().FullName.Substring( 0, type.GetGenericTypeDefinition().FullName.LastIndexOf( '`' ) ).Replace( '+', '.' ) );
      sb.Append( "<" );

      foreach ( Type t in type.GetGenericArguments() )
      {
        // A comma goes before every argument but the first, found by the builder still ending in
        // '<'; after a nested generic argument the builder ends in '>', so the next argument still
        // gets its comma.
        if ( sb[ sb.Length - 1 ] != '<' )
          sb.Append( ", " );

        // Each argument goes through this same method, so arguments that are themselves generic or
        // nested are spelled correctly at any depth.
        sb.Append( GetTypeName( t ) );
      }

      sb.Append( ">" );

      return sb.ToString();
    }

    /// <summary>
    /// Maps an interface type to its adapter type, holding both found and compiled types. The
    /// dictionary doubles as the lock in GetInterfaceAdapterType, so lookup, search and compile for
    /// one call finish before another call can read or add.
    /// </summary>
    static private Dictionary<Type, Type> _adapters = new Dictionary<Type, Type>();
    /// <summary>
    /// Same role as _adapters for proxy types, locked on its own, so building an adapter does not
    /// wait for a proxy build.
    /// </summary>
    static private Dictionary<Type, Type> _proxies = new Dictionary<Type, Type>();

    /// <summary>
    /// Sorts by name alone. Ids in the generated code are positions in arrays sorted with these
    /// comparisons, and the adapter and proxy generators use the same three, which keeps their
    /// numbering in step.
    /// </summary>
    static private Comparison<MethodInfo> comparisonMethodInfo = delegate( MethodInfo value1, MethodInfo value2 )
                                                                 {
                                                                   return value1.Name.CompareTo( value2.Name );
                                                                 };

    /// <summary>
    /// Name ordering for properties; GetProperty and SetProperty ids are positions in it.
    /// </summary>
    static private Comparison<PropertyInfo> comparisonPropertyInfo = delegate( PropertyInfo value1, PropertyInfo value2 )
                                                                     {
                                                                       return value1.Name.CompareTo( value2.Name );
                                                                     };

    /// <summary>
    /// Name ordering for events; AttachEvent, DetachEvent and RaiseEvent ids are positions in it.
    /// </summary>
    static private Comparison<EventInfo> comparisonEventInfo = delegate( EventInfo value1, EventInfo value2 )
                                                               {
                                                                 return value1.Name.CompareTo( value2.Name );
                                                               };

    #endregion

    #region Internal and public members

    /// <summary>
    /// Classifies a parameter as In, Out or both, which decides whether its value is sent, returned
    /// or both. Traced through the tests below: ref int gives In|Out, out int gives Out, int or
    /// string gives In, an unmarked class gives In, a class marked [In, Out] gives In|Out, a class
    /// marked only [Out] gives Out, and a plain interface gives In.
    /// </summary>
    static internal ArgumentDirection GetArgumentDirection( ParameterInfo pi )
    {
      // By-reference parameters other than a pure out, and by-value classes other than string that
      // are marked both [In] and [Out], travel both ways.
      if ( ( pi.ParameterType.IsByRef && pi.IsOut == false )
           || ( pi.ParameterType.IsByRef && pi.IsOut && pi.IsIn )
           || ( pi.ParameterType.IsByRef == false && pi.IsOut && pi.IsIn && pi.ParameterType.IsClass && pi.ParameterType != typeof( string ) ) )
        return ArgumentDirection.In | ArgumentDirection.Out;

      // Value types and strings passed by value can only carry data in, and so can by-value
      // classes without [Out]; an interface that reaches the else counts as In as well.
      if ( ( pi.ParameterType.IsByRef == false && ( pi.ParameterType.IsValueType || pi.ParameterType == typeof( string ) ) )
           || ( pi.ParameterType.IsByRef == false && pi.IsOut == false && pi.ParameterType.IsClass && pi.ParameterType != typeof( string ) ) )
        return ArgumentDirection.In;
      else
        if ( pi.ParameterType.IsInterface )
          return ArgumentDirection.In;
        else
          return ArgumentDirection.Out;
    }

    /// <summary>
    /// Returns the adapter type for an interface by trying, in order, the cache, the first exported
    /// type in a loaded assembly whose AdapterClassAttribute names the interface, and a newly
    /// compiled class. A successful result is cached, so later calls return it without searching or
    /// compiling.
    /// </summary>
    static public Type GetInterfaceAdapterType( Type type )
    {
      // The lock spans the assembly scan and the compile, so two threads asking for the same
      // interface cannot both build it and then collide on Dictionary.Add, which throws on a
      // duplicate key.
      lock ( _adapters )
      {
        if ( _adapters.ContainsKey( type ) )
          return _adapters[ type ];

        // Assemblies and their exported types are walked in the order the runtime reports them,
        // and the first match wins.
        foreach ( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
        {
          foreach ( Type t in assembly.GetExportedTypes() )
          {
            object[] attributes = t.GetCustomAttributes( typeof( AdapterClassAttribute ), false );

            // Only the first AdapterClassAttribute on a type is checked, and inherit is false, so
            // a type that only inherits the attribute from a base class is not matched.
            if ( attributes != null && attributes.Length >= 1 && ( ( AdapterClassAttribute )attributes[ 0 ] ).ServiceType == type )
            {
              _adapters.Add( type, t );

              return t;
            }
          }
        }

        // Reached when no loaded type matches; a compile failure throws out of here before
        // anything is added to the cache, so a later call tries the build again.
        Type adapterType = BuildAdapterType( type );

        _adapters.Add( type, adapterType );

        return adapterType;
      }
    }

    /// <summary>
    /// Same three steps as GetInterfaceAdapterType, except that a match is any exported type
    /// carrying ProxyClassAttribute, inherited ones included, that implements the interface.
    /// </summary>
    static public Type GetInterfaceProxyType( Type type )
    {
      lock ( _proxies )
      {
        if ( _proxies.ContainsKey( type ) )
          return _proxies[ type ];

        foreach ( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
        {
          foreach ( Type t in assembly.GetExportedTypes() )
          {
            object[] attributes = t.GetCustomAttributes( typeof( ProxyClassAttribute ), true );

            if ( attributes != null && attributes.Length >= 1 )
            {
              // GetInterfaces also lists interfaces reached through base classes and base
              // interfaces, so a proxy built for a derived interface is returned for its base
              // interface too when it is met first.
              foreach ( Type i in t.GetInterfaces() )
              {
                if ( i == type )
                {
                  _proxies.Add( type, t );

                  return t;
                }
              }
            }
          }
        }

        // Nothing suitable was found among the loaded types, so a proxy class is generated and
        // compiled.
        Type proxyType = BuildProxyType( type );

        _proxies.Add( type, proxyType );

        return proxyType;
      }
    }

    /// <summary>
    /// Compiles the source from CreateAdapterCode into an in-memory assembly and returns the
    /// generated class. The assemblies of every type reachable from the interface are referenced,
    /// so the compiler can resolve each type the generated source names.
    /// </summary>
    static private Type BuildAdapterType( Type type )
    {
      List<Assembly> assemblies = new List<Assembly>();
      CodeCompileUnit codeUnit = InterfaceManager.CreateAdapterCode( type );

      InterfaceManager.AddReferencesForType( type, assemblies );

      CSharpCodeProvider provider = new CSharpCodeProvider();
      CompilerParameters options = new CompilerParameters();

      options.GenerateExecutable = false;
      options.GenerateInMemory = true;
      options.IncludeDebugInformation = false;

      // System.dll, the assembly that defines Serialize, which every generated method calls, and
      // the assembly of this class are referenced in every build, before the collected ones.
      options.ReferencedAssemblies.Add( "System.dll" );
      options.ReferencedAssemblies.Add( Assembly.GetAssembly( typeof( Serialize ) ).Location );
      options.ReferencedAssemblies.Add( Assembly.GetAssembly( typeof( InterfaceManager ) ).Location );

      foreach ( Assembly assembly in assemblies )
        options.ReferencedAssemblies.Add( assembly.Location );

      // CompileAssemblyFromDom compiles the CodeDOM tree directly, and with GenerateInMemory the
      // resulting assembly is loaded into this application domain.
      CompilerResults results = provider.CompileAssemblyFromDom( options, new CodeCompileUnit[]{ codeUnit } );

      // Any compiler error ends the build with an exception; warnings alone do not, since
      // HasErrors counts only errors.
      if ( results.Errors.HasErrors )
        throw new Exception( "Compiler errors" );
      else
      {
        Assembly assembly = results.CompiledAssembly;

        Type[] types = assembly.GetTypes();

        // The name must match the defaults of CreateAdapterCode: namespace
        // Styx.Net.Services.Infrastructure.Adapters and the interface's full name with dots turned
        // into underscores, so My.Services.IFoo is found as
        // Styx.Net.Services.Infrastructure.Adapters.My_Services_IFoo.
        return assembly.GetType( "Styx.Net.Services.Infrastructure.Adapters." + type.FullName.Replace( '.', '_' ) );
      }
    }

    /// <summary>
    /// Same build steps as BuildAdapterType, for the source from CreateProxyCode; the class is
    /// looked up under the Proxies namespace with the same underscore naming.
    /// </summary>
    static private Type BuildProxyType( Type type )
    {
      List<Assembly> assemblies = new List<Assembly>();
      CodeCompileUnit codeUnit = InterfaceManager.CreateProxyCode( type );

      InterfaceManager.AddReferencesForType( type, assemblies );

      CSharpCodeProvider provider = new CSharpCodeProvider();
      CompilerParameters options = new CompilerParameters();

      options.GenerateExecutable = false;
      options.GenerateInMemory = true;
      options.IncludeDebugInformation = false;

      options.ReferencedAssemblies.Add( "System.dll" );
      options.ReferencedAssemblies.Add( Assembly.GetAssembly( typeof( Serialize ) ).Location );
      options.ReferencedAssemblies.Add( Assembly.GetAssembly( typeof( InterfaceManager ) ).Location );

      foreach ( Assembly assembly in assemblies )
        options.ReferencedAssemblies.Add( assembly.Location );

      CompilerResults results = provider.CompileAssemblyFromDom( options, new CodeCompileUnit[]{ codeUnit } );

      if ( results.Errors.HasErrors )
        throw new Exception( "Compile errors" );
      else
      {
        Assembly assembly = results.CompiledAssembly;

        Type[] types = assembly.GetTypes();

        return assembly.GetType( "Styx.Net.Services.Infrastructure.Proxies." + type.FullName.Replace( '.', '_' ) );
      }
    }

    /// <summary>
    /// Collects every assembly whose types the generated code may name. It walks a type, its
    /// generic arguments and, for classes, structs and interfaces, the return and parameter types
    /// of its public instance methods plus the handler and handler-parameter types of its public
    /// instance events, recursing into each. On an interface, GetMethods includes property and
    /// event accessors, so property types are reached through them.
    /// </summary>
    static private void AddReferencesForType( Type type, List<Assembly> assemblies, List<Type> types = null )
    {
      // The visited list is created by the outer call and passed down, so every level of the
      // recursion shares one record of seen types.
      if ( types == null )
        types = new List<Type>();

      // Marking the type before recursing stops cycles, such as a method of T that takes or
      // returns T, from recursing forever.
      types.Add( type );

      if ( assemblies.Contains( type.Assembly ) == false )
        assemblies.Add( type.Assembly );

      // For a closed generic such as List<Foo>, Foo's assembly is needed as well, even when
      // List<T> itself comes from a core assembly.
      Type[] genericArguments = type.GetGenericArguments();

      foreach ( Type t in genericArguments )
      {
        if ( types.Contains( t ) == false )
          AddReferencesForType( t, assemblies, types );
      }

      // Types that are neither class, value type nor interface stop here, after their assembly and
      // generic arguments have been recorded.
      if ( !( type.IsClass || type.IsValueType || type.IsInterface ) )
        return;

      MethodInfo[] methods = type.GetMethods( BindingFlags.Public | BindingFlags.Instance );

      EventInfo[] events = type.GetEvents( BindingFlags.Public | BindingFlags.Instance );

      foreach ( MethodInfo method in methods )
      {
        if ( types.Contains( method.ReturnType ) == false )
          AddReferencesForType( method.ReturnType, assemblies, types );

        ParameterInfo[] parameters = method.GetParameters();

        foreach ( ParameterInfo param in parameters )
        {
          if ( types.Contains( param.ParameterType ) == false )
            AddReferencesForType( param.ParameterType, assemblies, types );
        }
      }

      foreach ( EventInfo evt in events )
      {
        if ( types.Contains( evt.EventHandlerType ) == false )
          AddReferencesForType( evt.EventHandlerType, assemblies, types );

        // A delegate's Invoke method carries its signature, so its parameters give the types an
        // event handler receives.
        ParameterInfo[] parames = evt.EventHandlerType.GetMethod( "Invoke" ).GetParameters();

        foreach ( ParameterInfo param in parames )
        {
          if ( types.Contains( param.ParameterType ) == false )
            AddReferencesForType( param.ParameterType, assemblies, types );
        }
      }
    }

	#endregion
	#region Code generation
	/// <summary>
	/// Builds the adapter source: a sealed class deriving from InterfaceAdapter that holds the real
	/// implementation in _instance and overrides eight dispatch methods. Each override is a run of
	/// if (id == N) blocks, one per member, followed by a call to the same base method for ids that
	/// match none. Arguments arrive serialized in __parameters, and after a synchronous or End call
	/// the same list is cleared and refilled with the reply. The default namespace and class name
	/// are what BuildAdapterType looks up.
	/// </summary>
	internal static CodeCompileUnit CreateAdapterCode(Type type, String namespaceName = "Styx.Net.Services.Infrastructure.Adapters", string className = null)
    {
      CodeCompileUnit codeUnit = new CodeCompileUnit();
      
      CodeNamespace codeNamespaceBack = new CodeNamespace();
      CodeNamespace codeNamespace = new CodeNamespace( namespaceName );

      codeUnit.Namespaces.Add( codeNamespaceBack );
      codeUnit.Namespaces.Add( codeNamespace );
      // The default class name is the interface's full name with dots turned into underscores, so
      // My.Services.IFoo becomes My_Services_IFoo, the name BuildAdapterType searches for.
      if (className == null)
      	className = type.FullName.Replace(".","_");
      CodeTypeDeclaration codeClass = new CodeTypeDeclaration( className );

      codeClass.IsClass = true;
      codeClass.Attributes = MemberAttributes.Final | MemberAttributes.Public;
      codeClass.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      codeClass.BaseTypes.Add( typeof( InterfaceAdapter ) );
      // The attribute names the interface, which is the marker that the assembly scan in
      // GetInterfaceAdapterType matches on.
      codeClass.CustomAttributes.Add( new CodeAttributeDeclaration( new CodeTypeReference( typeof( AdapterClassAttribute ) ), 
                                                                    new CodeAttributeArgument( new CodeTypeOfExpression( type )) ) );

      codeNamespace.Types.Add( codeClass );

      CodeMemberField fieldInstance = new CodeMemberField();

      fieldInstance.Name = "_instance";
      // The field is typed as the interface itself, so every generated call, property access and
      // event subscription is a plain interface member access on the wrapped object.
      fieldInstance.Type = new CodeTypeReference( type );
      fieldInstance.Attributes = MemberAttributes.Private;

      codeClass.Members.Add( fieldInstance );

      CodeConstructor constructor = new CodeConstructor();

      constructor.Parameters.Add( new CodeParameterDeclarationExpression( type, "instance" ) );
      constructor.Parameters.Add( new CodeParameterDeclarationExpression( typeof( IEventManager ), "eventManager" ) );
      constructor.Attributes = MemberAttributes.Public;
      // The base constructor receives typeof(Interface).GUID, the type GUID that reflection
      // reports for the interface, and the event manager.
      constructor.BaseConstructorArgs.Add( new CodePropertyReferenceExpression( new CodeTypeOfExpression( type ), "GUID" ) );
      constructor.BaseConstructorArgs.Add( new CodeArgumentReferenceExpression( "eventManager" ) );

      constructor.Statements.Add( new CodeAssignStatement( new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "_instance" ),
                                                           new CodeArgumentReferenceExpression( "instance" ) ) );

      codeClass.Members.Add( constructor );

      // InvokeMethod serves synchronous calls: a branch decodes the arguments, calls _instance,
      // leaves the Out values in __parameters and returns the serialized return value.
      CodeMemberMethod invokeMethod = new CodeMemberMethod();

      invokeMethod.Name = "InvokeMethod";
      invokeMethod.Attributes = MemberAttributes.Family | MemberAttributes.Override;
      invokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( Int32 ), "__methodId" ) );
      invokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( List<byte[]> ), "__parameters" ) );
      invokeMethod.ReturnType = new CodeTypeReference( typeof( byte[] ) );
      
      // BeginInvokeMethod starts an asynchronous Begin call. __storage keeps objects that the
      // matching End branch serializes later, and __callback and __state take the place of the
      // interface method's own callback and state arguments.
      CodeMemberMethod beginInvokeMethod = new CodeMemberMethod();
      
      beginInvokeMethod.Name = "BeginInvokeMethod";
      beginInvokeMethod.Attributes = MemberAttributes.Family | MemberAttributes.Override;
      beginInvokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( Int32 ), "__methodId" ) );
      beginInvokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( List<byte[]> ), "__parameters" ) );
      beginInvokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( List<Object> ), "__storage" ) );
      beginInvokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( AsyncCallback ), "__callback" ) );
      beginInvokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( Object ), "__state" ) );
      beginInvokeMethod.ReturnType = new CodeTypeReference( typeof( void ) );

      // EndInvokeMethod completes a Begin call under the same id as its Begin branch, using the
      // IAsyncResult and the objects kept in __storage.
      CodeMemberMethod endInvokeMethod = new CodeMemberMethod();

      endInvokeMethod.Name = "EndInvokeMethod";
      endInvokeMethod.Attributes = MemberAttributes.Family | MemberAttributes.Override;
      endInvokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( Int32 ), "__methodId" ) );
      endInvokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( IAsyncResult ), "__asyncResult" ) );
      endInvokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( List<byte[]> ), "__parameters" ) );
      endInvokeMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( List<Object> ), "__storage" ) );
      endInvokeMethod.ReturnType = new CodeTypeReference( typeof( byte[] ) );

      // GetProperty and SetProperty dispatch by property id; every property gets a branch in both,
      // even when it lacks the matching accessor.
      CodeMemberMethod getPropertyMethod = new CodeMemberMethod();
      getPropertyMethod.Name = "GetProperty";
      getPropertyMethod.Attributes = MemberAttributes.Override | MemberAttributes.Family;

      getPropertyMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( Int32 ), "__propertyId" ) );
      getPropertyMethod.ReturnType = new CodeTypeReference( typeof( byte[] ) );

      CodeMemberMethod setPropertyMethod = new CodeMemberMethod();
      setPropertyMethod.Name = "SetProperty";
      setPropertyMethod.Attributes = MemberAttributes.Override | MemberAttributes.Family;

      setPropertyMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( Int32 ), "__propertyId" ) );
      setPropertyMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( byte[] ), "__value" ) );
      setPropertyMethod.ReturnType = new CodeTypeReference( typeof( void ) );

      // AttachEvent and DetachEvent subscribe and unsubscribe this adapter's handler for one event
      // of _instance.
      CodeMemberMethod attachEventMethod = new CodeMemberMethod();
      attachEventMethod.Name = "AttachEvent";
      attachEventMethod.Attributes = MemberAttributes.Override | MemberAttributes.Family;

      attachEventMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( int ), "__eventId" ) );
      attachEventMethod.ReturnType = new CodeTypeReference( typeof( void ) );

      CodeMemberMethod detachEventMethod = new CodeMemberMethod();
      detachEventMethod.Name = "DetachEvent";
      detachEventMethod.Attributes = MemberAttributes.Override | MemberAttributes.Family;

      detachEventMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( int ), "__eventId" ) );
      detachEventMethod.ReturnType = new CodeTypeReference( typeof( void ) );

      // SaveEventData turns the reply to a raised event, __ret and __args, into an EventData and
      // stores it for __session.
      CodeMemberMethod saveEventDataMethod = new CodeMemberMethod();
      saveEventDataMethod.Name = "SaveEventData";
      saveEventDataMethod.Attributes = MemberAttributes.Override | MemberAttributes.Family;

      saveEventDataMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( ISession ), "__session" ) );
      saveEventDataMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( int ), "__eventId" ) );
      saveEventDataMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( byte[] ), "__ret" ) );
      saveEventDataMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( List<byte[]> ), "__args" ) );
      saveEventDataMethod.ReturnType = new CodeTypeReference( typeof( void ) );

      codeClass.Members.Add( invokeMethod );
      codeClass.Members.Add( beginInvokeMethod );
      codeClass.Members.Add( endInvokeMethod );
      codeClass.Members.Add( getPropertyMethod );
      codeClass.Members.Add( setPropertyMethod );
      codeClass.Members.Add( attachEventMethod );
      codeClass.Members.Add( detachEventMethod );
      codeClass.Members.Add( saveEventDataMethod );

      // On an interface, type.GetMethods returns only the members declared on that interface,
      // including property and event accessors, which the loop filters out by their prefixes.
      MethodInfo[] methods = type.GetMethods();
      
      Array.Sort( methods, comparisonMethodInfo );

      // Ids count only methods that get a branch; an End method taking an IAsyncResult is skipped
      // and answers to its Begin method's id. With methods BeginRead, EndRead and Write, BeginRead
      // is 0 and Write is 1.
      int methodId = 0;

      foreach ( MethodInfo methodInfo in methods )
      {
        Boolean isAsyncronous = false;

        // Accessors are left out here because properties and events are dispatched by their own
        // ids further down.
        if ( methodInfo.Name.StartsWith( "get_" ) == false &&
             methodInfo.Name.StartsWith( "set_" ) == false &&
             methodInfo.Name.StartsWith( "add_" ) == false &&
             methodInfo.Name.StartsWith( "remove_" ) == false )
        {
          // An End method that takes an IAsyncResult gets no id or branch of its own, as its code
          // is built from the Begin method; an End method without one is treated as an ordinary
          // call.
          if ( methodInfo.Name.StartsWith( "End" ) )
          {
            Boolean isEndMethod = false;

            foreach ( ParameterInfo param in methodInfo.GetParameters() )
            {
              if ( param.ParameterType == typeof( IAsyncResult ) )
              {
                isEndMethod = true;
                break;
              }
            }

            if ( isEndMethod )
              continue;
          }
          MethodInfo endMethod = null;
          CodeConditionStatement endMethodCond = null;

          Boolean isOutput = false;
          // For a Begin method, any by-reference parameter marks a call that cannot be served, and
          // the call is asynchronous only when it has both an AsyncCallback named callback and an
          // object named state.
          if ( methodInfo.Name.StartsWith( "Begin" ) )
          {
            Boolean beginMethodHasCallback = false;
            Boolean beginMethodHasState = false;

            foreach ( ParameterInfo param in methodInfo.GetParameters() )
            {
              if ( param.ParameterType.IsByRef )
                isOutput = true;

              if ( param.ParameterType == typeof( AsyncCallback ) && param.Name == "callback" )
                beginMethodHasCallback = true;

              if ( param.ParameterType == typeof( Object ) && param.Name == "state" )
                beginMethodHasState = true;
            }


            isAsyncronous = beginMethodHasCallback && beginMethodHasState;

            // The End partner is found by swapping the prefix: BeginRead gives Substring(5) "Read"
            // and so EndRead. Without such a method the Begin method is still dispatched, but
            // nothing is added to EndInvokeMethod.
            endMethod = type.GetMethod( String.Format( "End{0}", methodInfo.Name.Substring( 5 ) ) );
            if ( endMethod != null )
            {
              endMethodCond = new CodeConditionStatement();

              // This test reads methodId before it is advanced below, so the End branch answers to
              // the same id as its Begin branch.
              endMethodCond.Condition = new CodeBinaryOperatorExpression( new CodeVariableReferenceExpression( "__methodId" ),
                                                                          CodeBinaryOperatorType.ValueEquality,
                                                                          new CodePrimitiveExpression( methodId ) );
            }
          }

          CodeConditionStatement condition = new CodeConditionStatement();

          // Asynchronous Begin calls are dispatched from BeginInvokeMethod; everything else,
          // including a Begin method lacking callback or state, is dispatched from InvokeMethod.
          if ( isAsyncronous )
            beginInvokeMethod.Statements.Add( condition );
          else
            invokeMethod.Statements.Add( condition );

          // methodId++ gives this branch the current number and moves on to the next method.
          condition.Condition = new CodeBinaryOperatorExpression( new CodeVariableReferenceExpression( "__methodId" ),
                                                                  CodeBinaryOperatorType.ValueEquality,
                                                                  new CodePrimitiveExpression( methodId++ ) );

          CodeMethodInvokeExpression method = new CodeMethodInvokeExpression();
          method.Method = new CodeMethodReferenceExpression( new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "_instance" ), methodInfo.Name );

          // Input values are read from __parameters counting In parameters only: for M(int a, out
          // int b, ref string c), a comes from index 0 and c from index 1, while b gets a declared
          // but unset local.
          if ( isOutput == false )
          {
            Int32 inputAndByrefArgsCount = 0;

            ParameterInfo[] parameters = methodInfo.GetParameters();

            foreach ( ParameterInfo param in parameters )
            {
              ArgumentDirection direction = GetArgumentDirection( param );
              // For by-ref parameters, the element type ("System.Int32" of "System.Int32&") is the
              // type that the local variable needs.
              Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

              if ( ( direction & ArgumentDirection.In ) != 0 )
              {
                // The Begin method's own callback and state are replaced by those given to
                // BeginInvokeMethod; they take no slot in __parameters, so the indices of later
                // arguments do not shift.
                if ( methodInfo.Name.StartsWith( "Begin" ) && param.ParameterType == typeof( AsyncCallback ) && param.Name == "callback" )
                {
                  method.Parameters.Add( new CodeArgumentReferenceExpression( "__callback" ) );
                  continue;
                }
                else
                  if ( methodInfo.Name.StartsWith( "Begin" ) && param.ParameterType == typeof( Object ) && param.Name == "state" )
                  {
                    method.Parameters.Add( new CodeArgumentReferenceExpression( "__state" ) );
                    continue;
                  }

                // The local is typed as the element type, so a ref int parameter reads
                // Serialize.ValueFromArray<int> from the next input slot.
                condition.TrueStatements.Add( new CodeVariableDeclarationStatement( argType,
                                                                                    param.Name,
                                                                                    new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ),
                                                                                        new CodeIndexerExpression( new CodeVariableReferenceExpression( "__parameters" ), new CodePrimitiveExpression( inputAndByrefArgsCount++ ) ) ) ) );

                if ( param.ParameterType.IsByRef )
                  method.Parameters.Add( new CodeDirectionExpression( FieldDirection.Ref, new CodeVariableReferenceExpression( param.Name ) ) );
                else
                  method.Parameters.Add( new CodeDirectionExpression( FieldDirection.In, new CodeVariableReferenceExpression( param.Name ) ) );
              }
              else
                if ( param.ParameterType.IsByRef )
                {
                  // A pure out parameter needs no value, only a declared local to receive the
                  // result.
                  condition.TrueStatements.Add( new CodeVariableDeclarationStatement( argType, param.Name ) );

                  method.Parameters.Add( new CodeDirectionExpression( FieldDirection.Out, new CodeVariableReferenceExpression( param.Name ) ) );
                }
                else
                {
                  // A by-value class marked only [Out] gets a fresh instance for the call to fill
                  // in, so its type needs a public parameterless constructor for the generated
                  // source to compile.
                  condition.TrueStatements.Add( new CodeVariableDeclarationStatement( argType, param.Name, new CodeObjectCreateExpression( argType, new CodeExpression[]{}) ) );

                  method.Parameters.Add( new CodeDirectionExpression( FieldDirection.In, new CodeVariableReferenceExpression( param.Name ) ) );
                }

              // in case there is "Begin" derivative method and class has more than one reference to same object, remember all "class" parameters
              if ( isAsyncronous && param.ParameterType.IsClass && ( direction & ArgumentDirection.Out ) != 0 && param.ParameterType.IsByRef == false )
                condition.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeArgumentReferenceExpression( "__storage" ), "Add", new CodeVariableReferenceExpression( param.Name ) ) );
            }

            // BeginInvokeMethod returns nothing, so an asynchronous Begin call's IAsyncResult is
            // dropped; for other calls a non-void result is kept in __ret.
            if ( methodInfo.ReturnType != null && methodInfo.ReturnType != typeof( void ) && isAsyncronous == false )
              condition.TrueStatements.Add( new CodeVariableDeclarationStatement( methodInfo.ReturnType, "__ret", method ) );
            else
              condition.TrueStatements.Add( method );
          }
          else
            condition.TrueStatements.Add( new CodeThrowExceptionStatement( new CodeObjectCreateExpression( new CodeTypeReference( typeof( ResultCodeException ) ),
                                                                                                            new CodeFieldReferenceExpression( new CodeTypeReferenceExpression( typeof( NetResults ) ), "BeginMethodArgumentCannotBeRefOrOut" ) ) ) ); ;

          // Synchronous branch: the reply is written back into the same __parameters list the
          // request came in.
          if ( isAsyncronous == false )
          {
            // Clearing first makes the reply hold exactly one entry per parameter of the method,
            // in declaration order, whatever the request held.
            condition.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeArgumentReferenceExpression( "__parameters" ), "Clear" ) ) );

            // In-only parameters get an empty entry and Out or In|Out ones their serialized value,
            // so positions match the signature: for M(int a, out int b, ref string c) the reply is
            // [empty, b, c].
            foreach ( ParameterInfo param in methodInfo.GetParameters() )
            {
              ArgumentDirection direction = GetArgumentDirection( param );
              Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

              if ( ( direction & ArgumentDirection.Out ) == 0 )
                // set empty results for Input arguments
                condition.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeArgumentReferenceExpression( "__parameters" ), "Add" ),
                                                                              new CodeArrayCreateExpression( typeof( byte[] ), new CodePrimitiveExpression( 0 ) ) ) );
              else
                // serialize Output arguments
                condition.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeArgumentReferenceExpression( "__parameters" ), "Add" ),
                                                                              new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( argType ) ),
                                                                                                              new CodeTypeReferenceExpression( param.Name ) ) ) );
            }

            // The method's result is serialized as the return value; void methods return an empty
            // array.
            if ( methodInfo.ReturnType != null && methodInfo.ReturnType != typeof( void ) )
              condition.TrueStatements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( methodInfo.ReturnType ) ), new CodeVariableReferenceExpression( "__ret" ) ) ) );
            else
              condition.TrueStatements.Add( new CodeMethodReturnStatement( new CodeArrayCreateExpression( typeof( byte ), 0 ) ) );
          }
          else
          {
            // Asynchronous branch: the return leaves BeginInvokeMethod right after the Begin call,
            // so the base call at the end is not reached. It is left out when isOutput is set,
            // because that branch already throws.
            if ( isOutput == false )
              condition.TrueStatements.Add( new CodeMethodReturnStatement() );

            // if class has "Begin" derivative method it should also have "End" derivative method
            if ( endMethod != null && endMethodCond != null )
            {

              // The End call is built on _instance with one argument per End parameter, chosen in
              // the loop below.
              CodeMethodInvokeExpression endMethodInvoke = new CodeMethodInvokeExpression( new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "_instance" ), endMethod.Name );

              foreach ( ParameterInfo param in endMethod.GetParameters() )
              {
                ArgumentDirection direction = GetArgumentDirection( param );
                Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();


                // The IAsyncResult passed into EndInvokeMethod goes straight through to the End
                // method.
                if ( argType == typeof( IAsyncResult ) )
                {
                  endMethodInvoke.Parameters.Add( new CodeArgumentReferenceExpression( "__asyncResult" ) );
                  continue;
                }

                // Each other End parameter looks for a Begin parameter of the same name and
                // element type. An In match is read from the request slot that Begin parameter
                // used; inputArgsCount counts only Begin's In parameters, skipping callback and
                // state. For BeginFoo(int a, string b, AsyncCallback callback, object state) with
                // EndFoo(IAsyncResult r, string b), b reads __parameters[1].
                Boolean haveValue = false;
                Int32 inputArgsCount = 0;


                foreach ( ParameterInfo param2 in methodInfo.GetParameters() )
                {
                  ArgumentDirection direction2 = GetArgumentDirection( param2 );
                  Type argType2 = param2.ParameterType.IsByRef == false ? param2.ParameterType : param2.ParameterType.GetElementType();

                  if ( param2.ParameterType == typeof( AsyncCallback ) && param2.Name == "callback" )
                    continue;
                  else
                    if ( param2.ParameterType == typeof( Object ) && param2.Name == "state" )
                      continue;

                  if ( ( direction2 & ArgumentDirection.In ) != 0 )
                  {
                    if ( param2.Name == param.Name && argType == argType2 )
                    {
                      endMethodCond.TrueStatements.Add( new CodeVariableDeclarationStatement( argType,
                                                                                              param.Name,
                                                                                              new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ),
                                                                                                  new CodeIndexerExpression( new CodeVariableReferenceExpression( "__parameters" ), new CodePrimitiveExpression( inputArgsCount ) ) ) ) );

                      haveValue = true;
                    }

                    inputArgsCount++;
                  }
                  else
                    if ( param2.ParameterType.IsByRef == false && param2.Name == param.Name && argType == argType2 )
                    {
                      // A matching by-value Out Begin parameter only shapes the declaration: an
                      // unset local when the End parameter is by-reference, a new instance
                      // otherwise.
                      if ( param.ParameterType.IsByRef )
                        endMethodCond.TrueStatements.Add( new CodeVariableDeclarationStatement( argType, param.Name ) );
                      else
                        endMethodCond.TrueStatements.Add( new CodeVariableDeclarationStatement( argType, param.Name, new CodeObjectCreateExpression( argType, new CodeExpression[]{}) ) );

                      haveValue = true;
                    }

                  if ( haveValue )
                    break;
                }

                // With no Begin parameter of that name and type, the local starts at default(T).
                if ( haveValue == false )
                  endMethodCond.TrueStatements.Add( new CodeVariableDeclarationStatement( argType, param.Name, new CodeDefaultValueExpression( new CodeTypeReference( argType ) ) ) );

                // The direction keyword follows GetArgumentDirection of the End parameter: ref for
                // a by-reference In|Out, out for a pure out, none otherwise.
                if ( ( direction & ArgumentDirection.In ) != 0 )
                {
                  if ( param.ParameterType.IsByRef )
                    endMethodInvoke.Parameters.Add( new CodeDirectionExpression( FieldDirection.Ref, new CodeVariableReferenceExpression( param.Name ) ) );
                  else
                    endMethodInvoke.Parameters.Add( new CodeDirectionExpression( FieldDirection.In, new CodeVariableReferenceExpression( param.Name ) ) );
                }
                else
                  if ( param.ParameterType.IsByRef )
                    endMethodInvoke.Parameters.Add( new CodeDirectionExpression( FieldDirection.Out, new CodeVariableReferenceExpression( param.Name ) ) );
                  else
                    endMethodInvoke.Parameters.Add( new CodeDirectionExpression( FieldDirection.In, new CodeVariableReferenceExpression( param.Name ) ) );
              }

              // The list is cleared only after every request value above has been read from it.
              endMethodCond.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeArgumentReferenceExpression( "__parameters" ), "Clear" ) ) );

              if ( endMethod.ReturnType != null && endMethod.ReturnType != typeof( void ) )
                endMethodCond.TrueStatements.Add( new CodeVariableDeclarationStatement( endMethod.ReturnType, "__ret", endMethodInvoke ) );
              else
                endMethodCond.TrueStatements.Add( endMethodInvoke );

              // Reply layout for an End call: first each by-value Out class argument of the Begin
              // method, serialized from __storage in the order BeginInvokeMethod stored them, then
              // one entry per End parameter other than the IAsyncResult. The proxy's End code
              // reads slots in this same order.
              Int32 byrefArgsCount = 0;

              foreach ( ParameterInfo param in methodInfo.GetParameters() )
              {
                ArgumentDirection direction = GetArgumentDirection( param );
                Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

                // The cast restores the stored object's type for the generic ValueToArray<T> call,
                // since __storage holds plain objects.
                if ( param.ParameterType.IsClass && param.ParameterType.IsByRef == false && ( direction & ArgumentDirection.Out ) != 0 )
                  endMethodCond.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeArgumentReferenceExpression( "__parameters" ), "Add" ),
                                                                                    new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( argType ) ),
                                                                                                                    new CodeCastExpression( new CodeTypeReference( argType ), new CodeIndexerExpression( new CodeArgumentReferenceExpression( "__storage" ), new CodePrimitiveExpression( byrefArgsCount++ ) ) ) ) ) );
              }

              foreach ( ParameterInfo param in endMethod.GetParameters() )
              {
                ArgumentDirection direction = GetArgumentDirection( param );
                Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

                if ( param.ParameterType == typeof( IAsyncResult ) )
                  continue;

                if ( ( direction & ArgumentDirection.Out ) == 0 )
                  // set empty results for Input arguments
                  endMethodCond.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeArgumentReferenceExpression( "__parameters" ), "Add" ),
                                                                                new CodeArrayCreateExpression( typeof( byte[] ), new CodePrimitiveExpression( 0 ) ) ) );
                else
                  // serialize Output arguments
                  endMethodCond.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeArgumentReferenceExpression( "__parameters" ), "Add" ),
                                                                                    new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( argType ) ),
                                                                                                                    new CodeVariableReferenceExpression( param.Name ) ) ) );
              }

              // An End method's result is returned serialized; a void End method returns an empty
              // array.
              if ( endMethod.ReturnType != null && endMethod.ReturnType != typeof( void ) )
                endMethodCond.TrueStatements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( endMethod.ReturnType ) ), new CodeVariableReferenceExpression( "__ret" ) ) ) );
              else
                endMethodCond.TrueStatements.Add( new CodeMethodReturnStatement( new CodeArrayCreateExpression( typeof( byte ), 0 ) ) );

              // The End branch is added only for an asynchronous Begin method whose End partner
              // was found.
              endInvokeMethod.Statements.Add( endMethodCond );
            }
          }
        }
      }

      // Ids that match no branch are handed, with the same arguments, to the base implementation
      // of each of the three invoke methods.
      invokeMethod.Statements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "InvokeMethod", new CodeArgumentReferenceExpression( "__methodId" ), new CodeArgumentReferenceExpression( "__parameters" ) ) ) );

      beginInvokeMethod.Statements.Add( new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "BeginInvokeMethod", new CodeArgumentReferenceExpression( "__methodId" ), new CodeArgumentReferenceExpression( "__parameters" ),
                                                                        new CodeArgumentReferenceExpression( "__storage" ), new CodeArgumentReferenceExpression( "__callback" ), new CodeArgumentReferenceExpression( "__state" ) ) );

      endInvokeMethod.Statements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "EndInvokeMethod", new CodeArgumentReferenceExpression( "__methodId" ), new CodeArgumentReferenceExpression( "__asyncResult" ),
                                                                                                     new CodeArgumentReferenceExpression( "__parameters" ), new CodeArgumentReferenceExpression( "__storage" ) ) ) );
      
      // Property ids are positions among all public properties sorted by name, counted whether or
      // not a property can be read or written, so GetProperty and SetProperty share one numbering.
      int propertyId = 0;

      PropertyInfo[] properties = type.GetProperties();

      Array.Sort( properties, comparisonPropertyInfo );

      foreach ( PropertyInfo propertyInfo in properties )
      {
        // A readable property returns the current value from _instance, serialized with
        // ValueToArray<T>.
        if ( propertyInfo.CanRead )
        {
          CodeConditionStatement propertyCond = new CodeConditionStatement();
          getPropertyMethod.Statements.Add( propertyCond );

          propertyCond.Condition = new CodeBinaryOperatorExpression( new CodeArgumentReferenceExpression( "__propertyId" ),
                                                                     CodeBinaryOperatorType.ValueEquality,
                                                                     new CodePrimitiveExpression( propertyId ) );

          propertyCond.TrueStatements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( propertyInfo.PropertyType ) ),
                                                                                                          new CodePropertyReferenceExpression( new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "_instance" ), propertyInfo.Name ) ) ) );
        }
        else
        {
          // A property without a getter still takes its id, with a branch that throws
          // ResultCodeException carrying NetResults.InaccessibleGetProperty.
          CodeConditionStatement propertyCond = new CodeConditionStatement();
          getPropertyMethod.Statements.Add( propertyCond );

          propertyCond.Condition = new CodeBinaryOperatorExpression( new CodeArgumentReferenceExpression( "__propertyId" ),
                                                                     CodeBinaryOperatorType.ValueEquality,
                                                                     new CodePrimitiveExpression( propertyId ) );

          propertyCond.TrueStatements.Add( new CodeThrowExceptionStatement( new CodeObjectCreateExpression( new CodeTypeReference( typeof( ResultCodeException ) ),
                                                                                                            new CodeFieldReferenceExpression( new CodeTypeReferenceExpression( typeof( NetResults ) ), "InaccessibleGetProperty" ) ) ) );
        }

        if ( propertyInfo.CanWrite )
        {
          CodeConditionStatement propertyCond = new CodeConditionStatement();
          setPropertyMethod.Statements.Add( propertyCond );

          propertyCond.Condition = new CodeBinaryOperatorExpression( new CodeArgumentReferenceExpression( "__propertyId" ),
                                                                     CodeBinaryOperatorType.ValueEquality,
                                                                     new CodePrimitiveExpression( propertyId ) );

          // The incoming bytes are decoded to the property type and assigned on _instance; the
          // return keeps later branches and the base SetProperty from running.
          propertyCond.TrueStatements.Add( new CodeAssignStatement( new CodePropertyReferenceExpression( new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "_instance" ), propertyInfo.Name ),
                                                                    new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( propertyInfo.PropertyType ) ), new CodeArgumentReferenceExpression( "__value" ) ) ) );
          propertyCond.TrueStatements.Add( new CodeMethodReturnStatement() );

        }
        else
        {
          // A property without a setter throws NetResults.InaccessibleSetProperty for its id
          // instead.
          CodeConditionStatement propertyCond = new CodeConditionStatement();
          setPropertyMethod.Statements.Add( propertyCond );

          propertyCond.Condition = new CodeBinaryOperatorExpression( new CodeArgumentReferenceExpression( "__propertyId" ),
                                                                     CodeBinaryOperatorType.ValueEquality,
                                                                     new CodePrimitiveExpression( propertyId ) );

          propertyCond.TrueStatements.Add( new CodeThrowExceptionStatement( new CodeObjectCreateExpression( new CodeTypeReference( typeof( ResultCodeException ) ),
                                                                                                            new CodeFieldReferenceExpression( new CodeTypeReferenceExpression( typeof( NetResults ) ), "InaccessibleSetProperty" ) ) ) );
        }

        // The id advances once per property, after both its get and its set branch have used it.
        propertyId++;
      }

      getPropertyMethod.Statements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "GetProperty", new CodeArgumentReferenceExpression( "__propertyId" ) ) ) );
      setPropertyMethod.Statements.Add( new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "SetProperty", new CodeArgumentReferenceExpression( "__propertyId" ), new CodeArgumentReferenceExpression( "__value" ) ) );

      // Event ids are positions among the events sorted by name. Each event gets a branch in
      // AttachEvent and DetachEvent, a private handler named after the event plus "_Handler", and
      // a SaveEventData branch when a reply is expected.
      int eventId = 0;

      EventInfo[] events = type.GetEvents();

      Array.Sort( events, comparisonEventInfo );

      foreach ( EventInfo eventInfo in events )
      {
        // attach event handler
        CodeConditionStatement condition = new CodeConditionStatement();
        attachEventMethod.Statements.Add( condition );

        condition.Condition = new CodeBinaryOperatorExpression( new CodeVariableReferenceExpression( "__eventId" ),
                                                                 CodeBinaryOperatorType.IdentityEquality,
                                                                 new CodePrimitiveExpression( eventId ) );

        // Subscribes a new delegate of the event's handler type bound to this adapter's handler
        // method; the following return keeps the base AttachEvent from running for a known id.
        condition.TrueStatements.Add( new CodeAttachEventStatement( new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "_instance" ), 
                                                                    eventInfo.Name, 
                                                                    new CodeObjectCreateExpression( eventInfo.EventHandlerType, 
                                                                                                    new CodeMethodReferenceExpression( new CodeThisReferenceExpression(), eventInfo.Name + "_Handler" ) )) );

        condition.TrueStatements.Add( new CodeMethodReturnStatement( ) );

        // dettach event handler
        condition = new CodeConditionStatement();
        detachEventMethod.Statements.Add( condition );

        condition.Condition = new CodeBinaryOperatorExpression( new CodeVariableReferenceExpression( "__eventId" ),
                                                                 CodeBinaryOperatorType.IdentityEquality,
                                                                 new CodePrimitiveExpression( eventId ) );

        // Removal builds a fresh delegate for the same method; delegate equality compares target
        // and method, so it matches the one added by AttachEvent.
        condition.TrueStatements.Add( new CodeRemoveEventStatement( new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), "_instance" ),
                                                                    eventInfo.Name,
                                                                    new CodeObjectCreateExpression( eventInfo.EventHandlerType,
                                                                                                    new CodeMethodReferenceExpression( new CodeThisReferenceExpression(), eventInfo.Name + "_Handler" ) ) ) );

        condition.TrueStatements.Add( new CodeMethodReturnStatement( ) );

        // class event handler
        CodeMemberMethod eventMethod = new CodeMemberMethod();
        eventMethod.Attributes = MemberAttributes.Private;
        // The handler's parameters mirror the delegate's Invoke signature so that the method fits
        // the event.
        eventMethod.Name = eventInfo.Name + "_Handler";

        eventMethod.Statements.Add( new CodeVariableDeclarationStatement( typeof( List<byte[]> ), "__args", new CodeObjectCreateExpression( typeof( List<byte[]> ) ) ) );

        // The handler returns what the delegate returns, decoded from the bytes RaiseEvent gives
        // back.
        Type returnType = eventInfo.EventHandlerType.GetMethod( "Invoke" ).ReturnType;

        eventMethod.ReturnType = new CodeTypeReference( returnType );

        // ParallelCallAttribute on the event sets the isParallel flag passed to RaiseEvent.
        Object[] attributes = eventInfo.GetCustomAttributes( typeof( ParallelCallAttribute ), false );
        Boolean isParallel = ( attributes != null && attributes.Length > 0 ) ? true : false;
        // An event is one-way only when its delegate returns void and none of its non-sender
        // arguments is Out or In|Out; the loop below clears the flag on the first such argument.
        Boolean isOneWay = returnType == typeof( void ) ? true : false;

        foreach ( ParameterInfo param in eventInfo.EventHandlerType.GetMethod( "Invoke" ).GetParameters() )
        {
          ArgumentDirection direction = GetArgumentDirection( param );
          Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

          CodeParameterDeclarationExpression parDecl = new CodeParameterDeclarationExpression();
          parDecl.Type = new CodeTypeReference( argType );
          parDecl.Name = param.Name;

          // The direction keyword is rebuilt from reflection flags: a by-reference parameter
          // marked out but not in is written out, other by-reference ones ref.
          if ( param.ParameterType.IsByRef && param.IsOut && param.IsIn == false )
            parDecl.Direction = FieldDirection.Out;
          else if ( param.ParameterType.IsByRef )
            parDecl.Direction = FieldDirection.Ref;
          else
            parDecl.Direction = FieldDirection.In;

          eventMethod.Parameters.Add( parDecl );

          // ignore sender parameter
          if ( ( param.ParameterType == typeof( Object ) || param.Name == "sender" ) )
            continue;

          if ( ( direction & ArgumentDirection.Out ) != 0 )
            isOneWay = false;

          // In and In|Out arguments are serialized into __args in parameter order.
          if ( ( direction & ArgumentDirection.In ) != 0 )
            eventMethod.Statements.Add( new CodeMethodInvokeExpression( new CodeVariableReferenceExpression( "__args" ), "Add",
                                                                        new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( argType ) ), new CodeArgumentReferenceExpression( param.Name ) ) ) );
          else
            // An out-only argument keeps its slot with an empty entry, so every argument but the
            // sender has its position on the wire and in the reply.
            eventMethod.Statements.Add( new CodeMethodInvokeExpression( new CodeVariableReferenceExpression( "__args" ), "Add", new CodeArrayCreateExpression( typeof( byte ), 0 ) ) );
        }

        // eventId is advanced at the end of the loop, so the SaveEventData branch below keys the
        // same id as RaiseEvent.
        if ( returnType != typeof( void ) )
          eventMethod.Statements.Add( new CodeVariableDeclarationStatement( typeof( byte[] ), "__ret", new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "RaiseEvent", new CodePrimitiveExpression( eventId ), new CodePrimitiveExpression( isOneWay ), new CodePrimitiveExpression( isParallel ), new CodeVariableReferenceExpression( "__args" ) ) ) );
        else
          eventMethod.Statements.Add( new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "RaiseEvent", new CodePrimitiveExpression( eventId ), new CodePrimitiveExpression( isOneWay ), new CodePrimitiveExpression( isParallel ), new CodeVariableReferenceExpression( "__args" ) ) );

        // An event expecting a reply gets code that reads the reply: a SaveEventData branch for
        // this id, and statements appended to the handler after the RaiseEvent call that read Out
        // values back from __args.
        if ( isOneWay == false )
        {
          condition = new CodeConditionStatement();
          saveEventDataMethod.Statements.Add( condition );

          condition.Condition = new CodeBinaryOperatorExpression( new CodeArgumentReferenceExpression( "__eventId" ),
                                                                  CodeBinaryOperatorType.IdentityEquality,
                                                                  new CodePrimitiveExpression( eventId ) );

          // EventData gathers the decoded Out arguments by parameter name together with the
          // decoded return value.
          CodeVariableDeclarationStatement eventData = new CodeVariableDeclarationStatement( typeof( EventData ), "eventData", new CodeObjectCreateExpression( typeof( EventData ) ) );

          condition.TrueStatements.Add( eventData );

          // The reply holds an entry for every argument but the sender, at the argument's
          // position; the Out ones are read from it.
          Int32 argIndex = 0;

          ParameterInfo[] pars = eventInfo.EventHandlerType.GetMethod( "Invoke" ).GetParameters();

          foreach ( ParameterInfo param in pars )
          {
            ArgumentDirection direction = GetArgumentDirection( param );
            Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

            // ignore sender parameter
            if ( param.ParameterType == typeof( Object ) || param.Name == "sender" )
              continue;

            // Only Out and In|Out arguments are decoded, while In-only ones still advance argIndex
            // so later indices keep their positions. For Handler(object sender, int a, ref int b),
            // b is read from index 1.
            if ( ( direction & ArgumentDirection.Out ) != 0 )
            {
              condition.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodePropertyReferenceExpression( new CodeVariableReferenceExpression( "eventData" ), "Args" ), "Add" ),
                                                                            new CodePrimitiveExpression( param.Name ),
                                                                            new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ), new CodeArrayIndexerExpression( new CodeArgumentReferenceExpression( "__args" ), new CodePrimitiveExpression( argIndex ) ) ) ) );

              // In the handler, a by-reference argument is assigned the decoded value, and a
              // by-value class other than string is filled in place through the two-argument
              // ValueFromArray; other by-value Out arguments are not written back.
              if ( param.ParameterType.IsByRef )
                eventMethod.Statements.Add( new CodeAssignStatement( new CodeArgumentReferenceExpression( param.Name ), new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ), new CodeIndexerExpression( new CodeVariableReferenceExpression( "__args" ), new CodePrimitiveExpression( argIndex ) ) ) ) );
              else
                if ( param.ParameterType.IsClass && param.ParameterType != typeof( String ) )
                  eventMethod.Statements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ), new CodeIndexerExpression( new CodeVariableReferenceExpression( "__args" ), new CodePrimitiveExpression( argIndex ) ), new CodeArgumentReferenceExpression( param.Name ) ) );
            }
            argIndex++;
          }

          // The return value is decoded from __ret into eventData.Return.
          if ( returnType != typeof( void ) )
            condition.TrueStatements.Add( new CodeAssignStatement( new CodePropertyReferenceExpression( new CodeVariableReferenceExpression( "eventData" ), "Return" ), new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( returnType ) ), new CodeArgumentReferenceExpression( "__ret" ) ) ) );

          // The finished EventData is added under the session to
          // NetworkEventContext.Current.EventData.
          condition.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodePropertyReferenceExpression( new CodePropertyReferenceExpression( new CodeTypeReferenceExpression( typeof( NetworkEventContext ) ), "Current" ), "EventData" ), "Add" ),
                                                                        new CodeArgumentReferenceExpression( "__session" ), 
                                                                        new CodeVariableReferenceExpression( "eventData" ) ) );
          condition.TrueStatements.Add( new CodeMethodReturnStatement( ) );
        }

        // The handler's own return value is __ret from RaiseEvent, decoded to the delegate's
        // return type.
        if ( returnType != typeof( void ) )
          eventMethod.Statements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( returnType ) ), new CodeVariableReferenceExpression( "__ret" ) ) ) );

        codeClass.Members.Add( eventMethod );
        eventId++;
      }

      // Unknown event ids fall through to the base implementations with the same arguments.
      attachEventMethod.Statements.Add( new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "AttachEvent", new CodeArgumentReferenceExpression( "__eventId" ) ) );
      detachEventMethod.Statements.Add( new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "DetachEvent", new CodeArgumentReferenceExpression( "__eventId" ) ) );
      saveEventDataMethod.Statements.Add( new CodeMethodInvokeExpression( new CodeBaseReferenceExpression(), "SaveEventData", new CodeArgumentReferenceExpression( "__session" ), new CodeArgumentReferenceExpression( "__eventId" ), new CodeArgumentReferenceExpression( "__ret" ), new CodeArgumentReferenceExpression( "__args" ) ) );

      return codeUnit;
    }

    /// <summary>
    /// Builds the proxy source: a sealed class deriving from InterfaceProxy that implements the
    /// interface explicitly. Each method serializes its arguments into __args, calls the base
    /// InvokeMethod, BeginInvokeMethod or EndInvokeMethod, then decodes Out values and the result
    /// from the reply. Properties call GetProperty and SetProperty by id, while events keep local
    /// delegate fields and are delivered through a RaiseEvent override. Ids and slot positions
    /// follow the same rules as CreateAdapterCode.
    /// </summary>
    internal static CodeCompileUnit CreateProxyCode(Type type, String namespaceName = "Styx.Net.Services.Infrastructure.Proxies", string className = null)
    {
      CodeCompileUnit codeUnit = new CodeCompileUnit();

      CodeNamespace codeNamespaceBack = new CodeNamespace();
      CodeNamespace codeNamespace = new CodeNamespace( namespaceName );

      codeUnit.Namespaces.Add( codeNamespaceBack );
      codeUnit.Namespaces.Add( codeNamespace );
      // The default class name is the interface's full name with dots turned into underscores,
      // which BuildProxyType relies on when it looks the class up.
      if (className == null)
      	className = type.FullName.Replace(".","_");
      CodeTypeDeclaration codeClass = new CodeTypeDeclaration( className );

      codeClass.IsClass = true;
      codeClass.Attributes = MemberAttributes.Final | MemberAttributes.Public;
      codeClass.TypeAttributes = TypeAttributes.Public | TypeAttributes.Sealed;
      codeClass.BaseTypes.Add( typeof( InterfaceProxy ) );
      // Listing the interface as a base type makes the class implement it, and every member below
      // is written as an explicit implementation.
      codeClass.BaseTypes.Add( type );
      // ProxyClassAttribute is the marker that the assembly scan in GetInterfaceProxyType looks
      // for on loaded types.
      codeClass.CustomAttributes.Add( new CodeAttributeDeclaration( new CodeTypeReference( typeof( ProxyClassAttribute ) ) ) );


      codeNamespace.Types.Add( codeClass );

      // _lock guards the event delegate fields, so each accessor's null check and its update of a
      // field happen together.
      CodeMemberField fieldLock = new CodeMemberField();

      fieldLock.Name = "_lock";
      fieldLock.Type = new CodeTypeReference( typeof( Object ) );
      fieldLock.Attributes = MemberAttributes.Private;
      fieldLock.InitExpression = new CodeObjectCreateExpression( typeof( Object ) );

      codeClass.Members.Add( fieldLock );

      CodeConstructor constructor = new CodeConstructor();

      // The constructor only passes its three arguments on to InterfaceProxy.
      constructor.Parameters.Add( new CodeParameterDeclarationExpression( typeof( Guid ), "serviceId" ) );
      constructor.Parameters.Add( new CodeParameterDeclarationExpression( typeof( Type ), "interfaceType" ) );
      constructor.Parameters.Add( new CodeParameterDeclarationExpression( typeof( ICallProvider ), "callProvider" ) );
      constructor.Attributes = MemberAttributes.Public;

      constructor.BaseConstructorArgs.Add( new CodeArgumentReferenceExpression( "serviceId" ) );
      constructor.BaseConstructorArgs.Add( new CodeArgumentReferenceExpression( "interfaceType" ) );
      constructor.BaseConstructorArgs.Add( new CodeArgumentReferenceExpression( "callProvider" ) );

      codeClass.Members.Add( constructor );

      // RaiseEvent delivers an incoming event: it picks the event by CallingContext.Current.Index,
      // decodes arguments from __parameters, invokes the local subscribers with __sender in the
      // sender position and returns the reply bytes.
      CodeMemberMethod raiseEventMethod = new CodeMemberMethod();

      raiseEventMethod.Name = "RaiseEvent";
      raiseEventMethod.Attributes = MemberAttributes.Family | MemberAttributes.Override;
      raiseEventMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( object ), "__sender" ) );
      raiseEventMethod.Parameters.Add( new CodeParameterDeclarationExpression( typeof( List<byte[]> ), "__parameters" ) );
      raiseEventMethod.ReturnType = new CodeTypeReference( typeof( byte[] ) );

      CodeConditionStatement exceptionCondition = new CodeConditionStatement();

      // A request whose CallingContext interface id differs from this interface's GUID is refused
      // before any argument is decoded.
      exceptionCondition.Condition = new CodeBinaryOperatorExpression(
                                        new CodePropertyReferenceExpression(
                                          new CodePropertyReferenceExpression(
                                             new CodeTypeReferenceExpression(
                                               typeof( CallingContext )
                                             ), "Current"
                                           ), "InterfaceId"
                                        ),
                                        CodeBinaryOperatorType.IdentityInequality,
                                        new CodePropertyReferenceExpression(
                                           new CodePropertyReferenceExpression(
                                             new CodeBaseReferenceExpression(
                                             ), "InterfaceType"
                                           ), "GUID"
                                        )
                                      );

      exceptionCondition.TrueStatements.Add( new CodeThrowExceptionStatement( new CodeObjectCreateExpression( typeof( System.Exception ), new CodePrimitiveExpression( "Invalid interface id" ) ) ) );

      raiseEventMethod.Statements.Add( exceptionCondition );

      // The scope is created before the try, so the finally disposes it on every return or throw
      // inside the try, but not when creating it fails.
      raiseEventMethod.Statements.Add( new CodeVariableDeclarationStatement( new CodeTypeReference( typeof( SerializationScope ) ), "__scope", new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "CreateSerializationScope" ) ) );

      CodeTryCatchFinallyStatement raiseEventMethodFinally = new CodeTryCatchFinallyStatement();

      raiseEventMethodFinally.FinallyStatements.Add( new CodeMethodInvokeExpression( new CodeVariableReferenceExpression( "__scope" ), "Dispose" ) );

      raiseEventMethod.Statements.Add( raiseEventMethodFinally );

      // Events are numbered in name order like the adapter's, so index N here is the adapter's
      // event N.
      EventInfo[] events = type.GetEvents();

      Array.Sort( events, comparisonEventInfo );

      Int32 eventId = 0;

      foreach ( EventInfo eventInfo in events )
      {
        // Each event keeps its subscribers in a private delegate field that is null while nobody
        // is subscribed.
        CodeMemberField eventField = new CodeMemberField();

        eventField.Attributes = MemberAttributes.Private;
        eventField.Name = "_event" + eventInfo.Name;
        eventField.Type = new CodeTypeReference( eventInfo.EventHandlerType );

        eventField.InitExpression = new CodePrimitiveExpression( null );

        codeClass.Members.Add( eventField );

        CodeSnippetTypeMember eventMember = new CodeSnippetTypeMember();

        // The event is written as a raw snippet because its accessor bodies are needed as text;
        // GetTypeName supplies the C# spelling of the handler type, since a generic FullName such
        // as EventHandler`1[[...]] would not compile.
        eventMember.Text = String.Format( "    event {0} {1}.{2}", GetTypeName( eventInfo.EventHandlerType ), type.FullName, eventInfo.Name );
        eventMember.Text += System.Environment.NewLine;
        eventMember.Text += "    {" + System.Environment.NewLine;
        eventMember.Text += "      add" + System.Environment.NewLine;
        eventMember.Text += "      {" + System.Environment.NewLine;
        eventMember.Text += "        lock( _lock )" + System.Environment.NewLine;
        eventMember.Text += "        {" + System.Environment.NewLine;
        // AttachEvent(N) is called when the first subscriber arrives and DetachEvent(N) once the
        // field is null again, so both calls happen only on the change between no subscribers and
        // some. N is the value of eventId before the increment below.
        eventMember.Text += String.Format( "          if ( {0} == null )", eventField.Name ) + System.Environment.NewLine;
        eventMember.Text += String.Format( "            AttachEvent( {0} );", eventId ) + System.Environment.NewLine;
        eventMember.Text += String.Format( "          {0} += value;", eventField.Name ) + System.Environment.NewLine;
        eventMember.Text += "        }" + System.Environment.NewLine;
        eventMember.Text += "      }" + System.Environment.NewLine;
        eventMember.Text += "      remove" + System.Environment.NewLine;
        eventMember.Text += "      {" + System.Environment.NewLine;
        eventMember.Text += "        lock( _lock )" + System.Environment.NewLine;
        eventMember.Text += "        {" + System.Environment.NewLine;
        eventMember.Text += String.Format( "          {0} -= value;", eventField.Name ) + System.Environment.NewLine;
        eventMember.Text += String.Format( "          if ( {0} == null )", eventField.Name ) + System.Environment.NewLine;
        eventMember.Text += String.Format( "            DetachEvent( {0} );", eventId ) + System.Environment.NewLine;
        eventMember.Text += "        }" + System.Environment.NewLine;
        eventMember.Text += "      }" + System.Environment.NewLine;
        eventMember.Text += "    }" + System.Environment.NewLine;

        codeClass.Members.Add( eventMember );

        exceptionCondition = new CodeConditionStatement();

        // eventId++ supplies the same number the snippet accessors used, then moves on to the next
        // event.
        exceptionCondition.Condition = new CodeBinaryOperatorExpression( new CodePropertyReferenceExpression(
                                                                            new CodePropertyReferenceExpression( 
                                                                               new CodeTypeReferenceExpression( typeof( CallingContext ) ), 
                                                                               "Current"
                                                                             ), 
                                                                            "Index" ),
                                                                          CodeBinaryOperatorType.IdentityEquality, 
                                                                          new CodePrimitiveExpression( eventId++ ) );

        Type returnType = eventInfo.EventHandlerType.GetMethod( "Invoke" ).ReturnType;

        CodeConditionStatement eventCondition = new CodeConditionStatement();

        exceptionCondition.TrueStatements.Add( eventCondition );

        // With no local subscriber, the branch continues to the "There is no event handler"
        // exception added after it.
        eventCondition.Condition = new CodeBinaryOperatorExpression( new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), eventField.Name ),
                                                                     CodeBinaryOperatorType.IdentityInequality, 
                                                                     new CodePrimitiveExpression( null ) );

        // A reply with values is needed when the delegate returns a value or takes any
        // by-reference or out argument; the loop below clears isOneWay for the latter.
        Boolean isOneWay = returnType == typeof( void ) ? true : false;

        CodeDelegateInvokeExpression invoke = new CodeDelegateInvokeExpression();
        invoke.TargetObject = new CodeFieldReferenceExpression( new CodeThisReferenceExpression(), eventField.Name );

        Int32 inputArgsCount = 0;

        ParameterInfo[] pars = eventInfo.EventHandlerType.GetMethod( "Invoke" ).GetParameters();

        // Argument slots in __parameters count every argument except the sender: for
        // Handler(object sender, int a, out string b, ref int c), a is slot 0, b's slot 1 is
        // skipped, and c is slot 2.
        foreach ( ParameterInfo param in pars )
        {
          // Any parameter of type object, or any parameter named sender, receives __sender rather
          // than a decoded value.
          if ( param.ParameterType == typeof( Object ) || param.Name == "sender" )
          {
            invoke.Parameters.Add( new CodeArgumentReferenceExpression( "__sender" ) );
          }
          else
          {
            ArgumentDirection direction = GetArgumentDirection( param );
            Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

            if ( param.ParameterType.IsByRef || param.IsOut )
              isOneWay = false;

            CodeVariableDeclarationStatement parDecl = new CodeVariableDeclarationStatement();
            parDecl.Type = new CodeTypeReference( argType );
            parDecl.Name = param.Name;

            // An out-only argument is declared without a value; its message slot holds no value
            // and is skipped.
            if ( param.ParameterType.IsByRef && param.IsOut && param.IsIn == false )
            {
              invoke.Parameters.Add( new CodeDirectionExpression( FieldDirection.Out, new CodeVariableReferenceExpression( parDecl.Name ) ) );
              inputArgsCount++;
            }
            else
              if ( param.ParameterType.IsByRef )
              {
                parDecl.InitExpression = new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ),
                                                                         new CodeArrayIndexerExpression( new CodeArgumentReferenceExpression( "__parameters" ), new CodePrimitiveExpression( inputArgsCount++ ) ) );

                invoke.Parameters.Add( new CodeDirectionExpression( FieldDirection.Ref, new CodeVariableReferenceExpression( parDecl.Name ) ) );
              }
              else
              {
                parDecl.InitExpression = new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ),
                                                                         new CodeArrayIndexerExpression( new CodeArgumentReferenceExpression( "__parameters" ), new CodePrimitiveExpression( inputArgsCount++ ) ) );

                invoke.Parameters.Add( new CodeDirectionExpression( FieldDirection.In, new CodeVariableReferenceExpression( parDecl.Name ) ) );
              }

            eventCondition.TrueStatements.Add( parDecl );
          }
        }

        // One-way events ignore what the subscribers do and return an empty array.
        if ( isOneWay )
        {
          eventCondition.TrueStatements.Add( invoke );
          eventCondition.TrueStatements.Add( new CodeMethodReturnStatement( new CodeArrayCreateExpression( new CodeTypeReference( typeof( byte ) ), new CodePrimitiveExpression( 0 ) ) ) );
        }
        else
        {
          // Otherwise the reply overwrites __parameters slot by slot, using the same positions as
          // the request.
          if ( returnType != typeof( void ) )
            eventCondition.TrueStatements.Add( new CodeVariableDeclarationStatement( returnType, "__ret", invoke ) );
          else
            eventCondition.TrueStatements.Add( invoke );

          // Restarting at 0 lets the writes reuse the request positions: In-only slots become
          // empty and Out or In|Out slots hold the new values.
          inputArgsCount = 0;

          foreach ( ParameterInfo param in pars )
          {
            if ( param.ParameterType == typeof( Object ) || param.Name == "sender" )
              continue;

            ArgumentDirection direction = GetArgumentDirection( param );
            Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

            if ( ( direction & ArgumentDirection.Out ) == 0 )
              // set empty results for Input arguments
              eventCondition.TrueStatements.Add( new CodeAssignStatement( new CodeArrayIndexerExpression( new CodeArgumentReferenceExpression( "__parameters" ), new CodePrimitiveExpression( inputArgsCount++ ) ),
                                                                          new CodeArrayCreateExpression( typeof( byte ), new CodePrimitiveExpression( 0 ) ) ) );
            else
            {
              // serialize Output arguments
              eventCondition.TrueStatements.Add( new CodeAssignStatement( new CodeArrayIndexerExpression( new CodeArgumentReferenceExpression( "__parameters" ), new CodePrimitiveExpression( inputArgsCount++ ) ),
                                                                          new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( argType ) ),
                                                                                                          new CodeVariableReferenceExpression( param.Name ) ) ) );
            }
          }

          // The return statement follows the loop, once every Out argument is written.
          if ( returnType != typeof( void ) )
            eventCondition.TrueStatements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( returnType ) ), new CodeVariableReferenceExpression( "__ret" ) ) ) );
          else
            eventCondition.TrueStatements.Add( new CodeMethodReturnStatement( new CodeArrayCreateExpression( new CodeTypeReference( typeof( byte ) ), new CodePrimitiveExpression( 0 ) ) ) );
        }

        // Reached when this event's index matched but it had no subscriber; a match with a
        // subscriber returns before this point.
        exceptionCondition.TrueStatements.Add( new CodeThrowExceptionStatement( new CodeObjectCreateExpression( typeof( System.Exception ), new CodePrimitiveExpression( "There is no event handler" ) ) ) );

        raiseEventMethodFinally.TryStatements.Add( exceptionCondition );
      }

      // An index that matches no event ends here.
      raiseEventMethodFinally.TryStatements.Add( new CodeThrowExceptionStatement( new CodeObjectCreateExpression( typeof( System.Exception ), new CodePrimitiveExpression( "Unknown event id" ) ) ) );

      codeClass.Members.Add( raiseEventMethod );

      MethodInfo[] methods = type.GetMethods();

      Array.Sort( methods, comparisonMethodInfo );

      Int32 methodId = 0;

      foreach ( MethodInfo methodInfo in methods )
      {
        // filter get_, set_, add_, remove_ methods
        Boolean isAsyncronous = false;

        // Accessors are implemented through the events above and the properties below, not as
        // methods.
        if ( methodInfo.Name.StartsWith( "get_" ) == false &&
             methodInfo.Name.StartsWith( "set_" ) == false &&
             methodInfo.Name.StartsWith( "add_" ) == false &&
             methodInfo.Name.StartsWith( "remove_" ) == false )
        {
          // check if asynchronous
          if ( methodInfo.Name.StartsWith( "Begin" ) && methodInfo.ReturnType == typeof( IAsyncResult ) )
            isAsyncronous = true;

          if ( methodInfo.Name.StartsWith( "End" ) )
          {
            // For methods that end in asynchronous parts look if signature has IAsyncResult parameter
            // If it has, then declare it asynchronous

            foreach ( ParameterInfo par in methodInfo.GetParameters() )
              if ( par.ParameterType == typeof( IAsyncResult ) )
              {
                isAsyncronous = true;
                break;
              }
          }

          // Every remaining method becomes an explicit implementation with the interface method's
          // name and return type; its parameters are added in the loop below.
          CodeMemberMethod method = new CodeMemberMethod();

          codeClass.Members.Add( method );

          method.Name = methodInfo.Name;

          method.PrivateImplementationType = new CodeTypeReference( type );

          method.ReturnType = new CodeTypeReference( methodInfo.ReturnType );

          // OneWayCallAttribute asks for a call without a reply, but a return value or any Out
          // argument cancels it.
          Object[] attributes = methodInfo.GetCustomAttributes( typeof( OneWayCallAttribute ), false );
          Boolean isOneWay = false;

          if ( attributes != null && attributes.Length > 0 )
            isOneWay = true;

          if( methodInfo.ReturnType != typeof( void ) )
            isOneWay = false;

          // The scope and try/finally work as in RaiseEvent, so the scope is disposed after
          // decoding, whichever way the method leaves.
          method.Statements.Add( new CodeVariableDeclarationStatement( new CodeTypeReference( typeof( SerializationScope ) ), "__scope", new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "CreateSerializationScope" ) ) );

          CodeTryCatchFinallyStatement invokeMethodFinally = new CodeTryCatchFinallyStatement();

          invokeMethodFinally.FinallyStatements.Add( new CodeMethodInvokeExpression( new CodeVariableReferenceExpression( "__scope" ), "Dispose" ) );

          method.Statements.Add( invokeMethodFinally );

          // __args carries the serialized In values to the base call and afterwards holds the
          // reply that is decoded below.
          invokeMethodFinally.TryStatements.Add( new CodeVariableDeclarationStatement( new CodeTypeReference( typeof( List<byte[]> ) ), "__args", new CodeObjectCreateExpression( new CodeTypeReference( typeof( List<byte[]> ) ) ) ) );

          // __storage exists only in asynchronous methods: a Begin method adds its by-value Out
          // class arguments to it, and an End method passes it to EndInvokeMethod and reads those
          // objects back from it.
          if ( isAsyncronous )
            invokeMethodFinally.TryStatements.Add( new CodeVariableDeclarationStatement( typeof( List<Object> ), "__storage", new CodeObjectCreateExpression( typeof( List<Object> ) ) ) );

          Int32 inputArgsCount = 0;

          ParameterInfo[] parameters = methodInfo.GetParameters();

          foreach ( ParameterInfo param in parameters )
          {
            ArgumentDirection direction = GetArgumentDirection( param );
            Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

            CodeParameterDeclarationExpression parDecl = new CodeParameterDeclarationExpression();
            parDecl.Name = param.Name;
            parDecl.Type = new CodeTypeReference( argType );

            // The directions copy the interface signature so that the explicit implementation
            // matches it.
            if ( param.ParameterType.IsByRef && param.IsOut && param.IsIn == false )
              parDecl.Direction = FieldDirection.Out;
            else
              if ( param.ParameterType.IsByRef )
                parDecl.Direction = FieldDirection.Ref;
              else
                parDecl.Direction = FieldDirection.In;

            method.Parameters.Add( parDecl );

            if ( isAsyncronous && param.ParameterType == typeof( AsyncCallback ) && param.Name == "callback" )
              // skip AsyncCallback
              continue;
            else
              if ( isAsyncronous && param.ParameterType == typeof( Object ) && param.Name == "state" )
                // skip object state
                continue;
              else
                if ( isAsyncronous == false && param.ParameterType == typeof( IAsyncResult ) && methodInfo.Name.StartsWith( "End" ) )
                {
                  // for synchronous methods, the name of which begins from "End" ignore IAsyncResult parameters
                  isAsyncronous = true;
                  continue;
                }

            if ( ( direction & ArgumentDirection.In ) != 0 )
            {
              // In values are sent for every call except an asynchronous End method, which sends
              // none.
              if ( isAsyncronous == false || methodInfo.Name.StartsWith( "End" ) == false )
              {
                invokeMethodFinally.TryStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeVariableReferenceExpression( "__args" ), "Add" ),
                                                                                       new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( argType ) ),
                                                                                                                       new CodeArgumentReferenceExpression( param.Name ) ) ) );
              }
            }

            if ( ( direction & ArgumentDirection.Out ) != 0 )
            {
              // any parameters are "out" then it doesn't present in "Begin", but only in "End" and "synchronous" methods!
              isOneWay = false;

              // Only a Begin method stores its Out class arguments; the End method gets them back
              // through its own __storage after EndInvokeMethod.
              if ( isAsyncronous && param.ParameterType.IsClass && methodInfo.Name.StartsWith( "Begin" ) )
                // store all out parameters using BEGIN
                invokeMethodFinally.TryStatements.Add( new CodeMethodInvokeExpression( new CodeVariableReferenceExpression( "__storage" ), "Add", new CodeArgumentReferenceExpression( param.Name ) ) );
            }
          }

          // store return value from BEGIN
          if ( methodInfo.ReturnType == typeof( void ) )
          {
            // A void method here is either a synchronous call whose reply only carries Out
            // arguments, or an End method. End methods pass no id, and methodId advances only with
            // InvokeMethod and BeginInvokeMethod calls, in line with the adapter, which gives End
            // methods no id of their own.
            if ( isAsyncronous )
            {
              // endResultName becomes the name of the first IAsyncResult parameter, and that
              // argument goes to EndInvokeMethod.
              String endResultName = "";

              foreach ( ParameterInfo param in parameters )
                if ( param.ParameterType == typeof( IAsyncResult ) )
                {
                  endResultName = param.Name;
                  break;
                }

              invokeMethodFinally.TryStatements.Add( new CodeVariableDeclarationStatement( typeof( byte[] ), "__ret", new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeBaseReferenceExpression(), "EndInvokeMethod" ), new CodeArgumentReferenceExpression( endResultName ), new CodeVariableReferenceExpression( "__args" ), new CodeVariableReferenceExpression( "__storage" ) ) ) );
            }
            else
              invokeMethodFinally.TryStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeBaseReferenceExpression(), "InvokeMethod" ), new CodePrimitiveExpression( methodId++ ), new CodePrimitiveExpression( isOneWay ), new CodePrimitiveExpression( isAsyncronous ), new CodeVariableReferenceExpression( "__args" ) ) );
          }
          else
          {
            // For a method with a return value, a Begin call goes to BeginInvokeMethod with the
            // method's own arguments, which must be named callback and state; an End call goes to
            // EndInvokeMethod; other calls go to InvokeMethod with a new id.
            if ( isAsyncronous )
            {
              if ( methodInfo.Name.StartsWith( "Begin" ) )
                invokeMethodFinally.TryStatements.Add( new CodeVariableDeclarationStatement( methodInfo.ReturnType, "__ret", new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeBaseReferenceExpression(), "BeginInvokeMethod" ), new CodePrimitiveExpression( methodId++ ), new CodePrimitiveExpression( isOneWay ), new CodePrimitiveExpression( isAsyncronous ), new CodeVariableReferenceExpression( "__args" ), new CodeVariableReferenceExpression( "__storage" ), new CodeArgumentReferenceExpression( "callback" ), new CodeArgumentReferenceExpression( "state" ) ) ) );
              else
              {
                String endResultName = "";
                foreach ( ParameterInfo param in parameters )
                  if ( param.ParameterType == typeof( IAsyncResult ) )
                  {
                    endResultName = param.Name;
                    break;
                  }

                invokeMethodFinally.TryStatements.Add( new CodeVariableDeclarationStatement( typeof( byte[] ), "__ret", new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeBaseReferenceExpression(), "EndInvokeMethod" ), new CodeArgumentReferenceExpression( endResultName ), new CodeVariableReferenceExpression( "__args" ), new CodeVariableReferenceExpression( "__storage" ) ) ) );
              }
            }
            else
              invokeMethodFinally.TryStatements.Add( new CodeVariableDeclarationStatement( typeof( byte[] ), "__ret", new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeBaseReferenceExpression(), "InvokeMethod" ), new CodePrimitiveExpression( methodId++ ), new CodePrimitiveExpression( isOneWay ), new CodePrimitiveExpression( isAsyncronous ), new CodeVariableReferenceExpression( "__args" ) ) ) );
          }

          // Begin method if marked one-way and has no ret values
          if ( isAsyncronous && methodInfo.Name.StartsWith( "Begin" ) )
            isOneWay = true;

          // Reply decoding is skipped for one-way calls and for Begin calls, which were just
          // marked one-way because their results arrive through the End method.
          if ( isOneWay == false )
          {
            inputArgsCount = 0;

            // parse arguments if async call EndInvoke at the place
            if ( isAsyncronous && methodInfo.Name.StartsWith( "End" ) )
            {
              // The Begin partner is found by swapping the prefix: EndRead gives Substring(3)
              // "Read" and so BeginRead.
              MethodInfo beginMethod = type.GetMethod( String.Format( "Begin{0}", methodInfo.Name.Substring( 3 ) ) );
              if ( beginMethod != null )
              {
                Int32 byrefArgsCount = 0;

                // The first reply slots belong to the Begin method's by-value Out class arguments,
                // in the order they were stored; each is decoded into the stored object in place.
                foreach ( ParameterInfo param in beginMethod.GetParameters() )
                {
                  if ( param.ParameterType == typeof( AsyncCallback ) )
                    continue;

                  if ( param.Name == "state" && param.ParameterType == typeof( Object ) )
                    continue;

                  ArgumentDirection direction = GetArgumentDirection( param );
                  Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

                  if ( ( direction & ArgumentDirection.Out ) != 0 )
                  // fill all class arguments
                    if ( param.ParameterType.IsClass && param.ParameterType.IsByRef == false )
                    {
                      CodeConditionStatement condition = new CodeConditionStatement();
                      // The null test runs in the generated code, while both counters advance
                      // during generation, so each stored object keeps a fixed slot whether or not
                      // it is null at run time.
                      condition.Condition = new CodeBinaryOperatorExpression( new CodeIndexerExpression( new CodeVariableReferenceExpression( "__storage" ), new CodePrimitiveExpression( byrefArgsCount ) ), CodeBinaryOperatorType.IdentityInequality, new CodePrimitiveExpression( null ) );
                      condition.TrueStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ), new CodeIndexerExpression( new CodeVariableReferenceExpression( "__args" ), new CodePrimitiveExpression( inputArgsCount++ ) ), new CodeCastExpression( new CodeTypeReference( argType ), new CodeIndexerExpression( new CodeVariableReferenceExpression( "__storage" ), new CodePrimitiveExpression( byrefArgsCount++ ) ) ) ) );
                      invokeMethodFinally.TryStatements.Add( condition );
                    }
                }
              }
            }

            // parse return, ref, out results
            foreach ( ParameterInfo param in parameters )
            {
              // Then every parameter, in order, takes one reply slot, except an End method's
              // IAsyncResult. For a synchronous M(int a, out int b, ref string c) the reply
              // [empty, b, c] assigns b from slot 1 and c from slot 2.
              ArgumentDirection direction = GetArgumentDirection( param );
              Type argType = param.ParameterType.IsByRef == false ? param.ParameterType : param.ParameterType.GetElementType();

              if ( methodInfo.Name.StartsWith( "End" ) && param.ParameterType == typeof( IAsyncResult ) )
                continue;

              if ( ( direction & ArgumentDirection.Out ) != 0 )
              {
                // By-reference Out values are assigned, while by-value Out classes are filled in
                // place by the two-argument ValueFromArray.
                if ( param.ParameterType.IsByRef )
                  invokeMethodFinally.TryStatements.Add( new CodeAssignStatement( new CodeArgumentReferenceExpression( param.Name ), new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ), new CodeArrayIndexerExpression( new CodeVariableReferenceExpression( "__args" ), new CodePrimitiveExpression( inputArgsCount ) ) ) ) );
                else
                  invokeMethodFinally.TryStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( argType ) ), new CodeArrayIndexerExpression( new CodeVariableReferenceExpression( "__args" ), new CodePrimitiveExpression( inputArgsCount ) ), new CodeArgumentReferenceExpression( param.Name ) ) );
              }
              inputArgsCount++;
            }
          }

          // return ret value
          if ( methodInfo.ReturnType != null && methodInfo.ReturnType != typeof( void ) )
          {
            // A Begin method returns the IAsyncResult from BeginInvokeMethod as it is; other
            // methods decode their result from the reply bytes.
            if ( isAsyncronous && methodInfo.Name.StartsWith( "Begin" ) )
              invokeMethodFinally.TryStatements.Add( new CodeMethodReturnStatement( new CodeVariableReferenceExpression( "__ret" ) ) );
            else
              invokeMethodFinally.TryStatements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( methodInfo.ReturnType ) ), new CodeVariableReferenceExpression( "__ret" ) ) ) );
          }
        }
      }

      // Property ids follow the adapter's: position among all properties in name order, counted
      // even when an accessor is missing.
      Int32 propertyId = 0;

      PropertyInfo[] properties = type.GetProperties();

      Array.Sort( properties, comparisonPropertyInfo );

      foreach ( PropertyInfo propertyInfo in properties )
      {
        CodeMemberProperty property = new CodeMemberProperty();

        codeClass.Members.Add( property );

        property.Name = propertyInfo.Name;
        // Explicit implementation; only the accessors the interface property has are generated.
        property.PrivateImplementationType = new CodeTypeReference( type );
        property.Type = new CodeTypeReference( propertyInfo.PropertyType );

        if ( propertyInfo.CanRead )
        {
          property.GetStatements.Add( new CodeVariableDeclarationStatement( new CodeTypeReference( typeof( SerializationScope ) ), "__scope", new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "CreateSerializationScope" ) ) );

          CodeTryCatchFinallyStatement getPropertyFinally = new CodeTryCatchFinallyStatement();

          getPropertyFinally.FinallyStatements.Add( new CodeMethodInvokeExpression( new CodeVariableReferenceExpression( "__scope" ), "Dispose" ) );

          property.GetStatements.Add( getPropertyFinally );

          // The getter asks the base GetProperty for the property id and decodes the bytes to the
          // property type.
          getPropertyFinally.TryStatements.Add( new CodeVariableDeclarationStatement( typeof( byte[] ), "__ret", new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeBaseReferenceExpression(), "GetProperty" ), new CodePrimitiveExpression( propertyId ) ) ) );
          getPropertyFinally.TryStatements.Add( new CodeMethodReturnStatement( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueFromArray", new CodeTypeReference( propertyInfo.PropertyType ) ), new CodeVariableReferenceExpression( "__ret" ) ) ) );
        }

        if ( propertyInfo.CanWrite )
        {
          property.SetStatements.Add( new CodeVariableDeclarationStatement( new CodeTypeReference( typeof( SerializationScope ) ), "__scope", new CodeMethodInvokeExpression( new CodeThisReferenceExpression(), "CreateSerializationScope" ) ) );

          CodeTryCatchFinallyStatement setPropertyFinally = new CodeTryCatchFinallyStatement();

          setPropertyFinally.FinallyStatements.Add( new CodeMethodInvokeExpression( new CodeVariableReferenceExpression( "__scope" ), "Dispose" ) );

          property.SetStatements.Add( setPropertyFinally );

          // The setter serializes value to bytes and sends it with the property id through the
          // base SetProperty.
          setPropertyFinally.TryStatements.Add( new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeBaseReferenceExpression(), "SetProperty" ), new CodePrimitiveExpression( propertyId ), new CodeMethodInvokeExpression( new CodeMethodReferenceExpression( new CodeTypeReferenceExpression( typeof( Serialize ) ), "ValueToArray", new CodeTypeReference( propertyInfo.PropertyType ) ), new CodeVariableReferenceExpression( "value" ) ) ) );
        }

        propertyId++;
      }

      return codeUnit;
    }
    #endregion
  }
}
