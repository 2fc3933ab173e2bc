/*
 * Works out which C# scripts under the Unity project's Assets folder the active scene depends on,
 * and whether that subset compiles on its own. Each pass parses every script in Assets, builds a
 * Roslyn compilation over those sources plus the assembly file at _assemblyPath, and records every
 * type declared in source. Starting from the scene's script dependencies, it walks each project
 * type they declare or inherit and, recursively, every project type reached through attributes,
 * members, method and accessor bodies, containing types and identifiers. It then maps those types
 * back to their source files. The entry method compiles just that file set against the editor's
 * loaded assemblies and, while errors remain, repeats the walk with the enlarged set as roots
 * until the file count stops changing, the set compiles or seven passes have run. All state lives
 * in static fields that StartAnalyzer fills and EndAnalyzer clears around each pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEditor;
using UnityEditor.Compilation;
using UnityEngine;
using UnityEngine.SceneManagement;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Pelvarel.Scripts
{
    /// <summary>
    /// Every field is static, so all calls share one set of analysis state and one attempt counter.
    /// </summary>
    public static class References
    {
        /// <summary>
        /// Project types reached during the current pass. ExtractRelevantScripts turns them into
        /// file paths.
        /// </summary>
        private static HashSet<INamedTypeSymbol> _referencedTypes = new HashSet<INamedTypeSymbol>();
        /// <summary>
        /// Assets-relative paths of the files declaring the types in _referencedTypes, filled by
        /// ExtractRelevantScripts for the current pass.
        /// </summary>
        private static HashSet<string> _relevantScripts = new HashSet<string>();
        /// <summary>
        /// Display names of types whose analysis has started or finished. Checking this set before
        /// queueing a type is what stops the recursion on reference cycles.
        /// </summary>
        private static HashSet<string> _alreadyAnalyzedTypes = new HashSet<string>();

        /// <summary>
        /// Built by CreateScriptCompilation at the start of a pass and reset to null by
        /// EndAnalyzer. Every semantic model in a pass comes from it.
        /// </summary>
        private static CSharpCompilation _compilation = null;

        /// <summary>
        /// Built assembly in the Library folder beside Assets. It is used as the only metadata
        /// reference of the analysis compilation.
        /// </summary>
        private static string _assemblyPath = Path.Combine(Application.dataPath, "../Library/ScriptAssemblies/CaffeinePlus.dll");
        /// <summary>
        /// Display names of every type declared in the parsed sources, nested ones included.
        /// Generic types are stored by their definition string, such as Ns.Box&lt;T&gt;. Null until
        /// the first pass.
        /// </summary>
        private static HashSet<string> _assemblyDeclaredTypes;

        /// <summary>
        /// Parsed trees keyed by absolute path with forward slashes, matching how
        /// FindReferencedTypes normalizes the root paths.
        /// </summary>
        private static Dictionary<string, SyntaxTree> _syntaxTrees = new Dictionary<string, SyntaxTree>();

        /// <summary>
        /// Number of partial declarations per bare identifier across all parsed files, so
        /// same-named partial types in different namespaces or containers share one count.
        /// </summary>
        private static Dictionary<string, int> _typePartialCounts = new Dictionary<string, int>();
        /// <summary>
        /// Visits counted so far for each partial type name; CollectReferencedTypes compares this
        /// against _typePartialCounts.
        /// </summary>
        private static Dictionary<string, int> _typePartialCountsAnalyzed = new Dictionary<string, int>();

        /// <summary>
        /// Size of the result from the last pass that reached the compile check. A pass that
        /// returns the same size ends the iteration.
        /// </summary>
        private static int _previousFileCount = 0;

        /// <summary>
        /// Pass limit for one top-level call. The call that would be pass eight returns the
        /// previous result without analysing again.
        /// </summary>
        private static int _maxAttempts = 7;
        private static int _currentAttempt = 0;
        /// <summary>
        /// Set once any pass fails the compile check. An early stop then reports willCompile as
        /// false.
        /// </summary>
        private static bool _compileErrors = false;

        /// <summary>
        /// A null argument starts a fresh run, and the recursive call passes the previous pass's
        /// result as new roots. Trace: the scene yields 5 scripts and pass 1 finds 12. Since 12
        /// differs from 0, the set is compiled; if that fails, pass 2 runs with those 12 as roots.
        /// If it finds 12 again, it returns them with willCompile false. If it finds 15, the
        /// compile check runs again.
        /// </summary>
        public static SceneScriptReferences CollectScriptDependenciesFromActiveScene(List<string> scriptsToAnalyze = null)
        {
            // Only a null argument resets the counters. An empty list still falls back to the
            // scene's dependencies but keeps the previous attempt count and error flag.
            if (scriptsToAnalyze == null)
            {
                _currentAttempt = 0;
                _previousFileCount = 0;
                _compileErrors = false;
            }

            _currentAttempt += 1;
            if (_currentAttempt > _maxAttempts)
            {
                // The returned list is the input of this call, that is, the previous pass's
                // result, without analysing it again.
                return new SceneScriptReferences()
                {
                    scriptReferences = scriptsToAnalyze,
                    willCompile = !_compileErrors,
                    exceededMaxAttempts = true
                };
            }

            HashSet<string> scriptDependencies = null;
            // With no roots supplied, the roots are every script the active scene depends on,
            // directly or indirectly, limited to files under Assets/.
            if (scriptsToAnalyze == null || scriptsToAnalyze.Count == 0)
            {
                string sceneAssetPath = SceneManager.GetActiveScene().path;
                var dependencies = AssetDatabase.GetDependencies(sceneAssetPath, true)
                    .Where(depPath => depPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) && depPath.StartsWith("Assets/"))
                    .ToArray();
                scriptDependencies = new HashSet<string>(dependencies);
            }
            else
            {
                scriptDependencies = new HashSet<string>(scriptsToAnalyze);
            }

            // The trees, the compilation and the set of project types are rebuilt on every pass
            // and torn down right after it, even when the pass throws. Files that change on disk
            // between passes are read again.
            List<string> relevantScripts;
            try
            {
                StartAnalyzer();
                relevantScripts = CoreLogic(scriptDependencies);
            }
            finally
            {
                EndAnalyzer();
            }

            // Only the counts are compared, and equal counts skip the compile check. On the first
            // pass, an empty result equals the initial 0 and returns at once with willCompile
            // true.
            if (relevantScripts.Count == _previousFileCount)
            {
                return new SceneScriptReferences()
                {
                    scriptReferences = relevantScripts,
                    willCompile = !_compileErrors
                };
            }
            
            _previousFileCount = relevantScripts.Count;

            // The set is compiled without the project's built assembly, so success means these
            // files compile on their own.
            bool result = CheckCompilation(relevantScripts);
            if (result)
            {
                return new SceneScriptReferences()
                {
                    scriptReferences = relevantScripts,
                    willCompile = true
                };
            }

            // Recursing with the enlarged set as roots lets the next pass pull in the files that
            // the newly added scripts need.
            _compileErrors = true;
            return CollectScriptDependenciesFromActiveScene(relevantScripts);
        }
        /// <summary>
        /// Requires StartAnalyzer to have run. The roots are always kept in the result even when
        /// none of their types are project types. The list comes from a HashSet, so its order
        /// carries no meaning.
        /// </summary>
        private static List<string> CoreLogic(HashSet<string> rootDependencies)
        {
            FindReferencedTypes(rootDependencies);

            if (_referencedTypes != null && _referencedTypes.Count >= 1)
            {
                ExtractRelevantScripts(_referencedTypes);
            }
            HashSet<string> collectedScriptPaths = new HashSet<string>(_relevantScripts);
            collectedScriptPaths.UnionWith(rootDependencies);

            return collectedScriptPaths.ToList();
        }

        /// <summary>
        /// The order matters. The compilation needs the parsed trees, and CollectAllTypes needs the
        /// compilation's semantic models.
        /// </summary>
        private static void StartAnalyzer()
        {
            CollectAllSyntaxTrees();
            CreateScriptCompilation();
            CollectAllTypes();
        }
        /// <summary>
        /// Everything is cleared rather than replaced, so the next pass reparses files that changed
        /// on disk and starts with empty visit counts.
        /// </summary>
        private static void EndAnalyzer()
        {
            _assemblyDeclaredTypes?.Clear();
            _syntaxTrees.Clear();

            _referencedTypes.Clear();
            _relevantScripts.Clear();
            _alreadyAnalyzedTypes.Clear();
            _typePartialCounts.Clear();
            _typePartialCountsAnalyzed.Clear();

            _compilation = null;
        }

        /// <summary>
        /// Roots are seeded by the types each file declares and by the types named in their base
        /// lists. Everything further is reached through recursion in CollectReferencedTypes.
        /// </summary>
        private static void FindReferencedTypes(HashSet<string> scriptPaths) {
            foreach (var scriptPath in scriptPaths) {
                // A relative path such as Assets/X.cs is resolved against the process working
                // directory. Paths that do not match a key in _syntaxTrees are skipped silently.
                string normalizedPath = Path.GetFullPath(scriptPath).Replace("\\", "/");
                var syntaxTree = GetSyntaxTreeFromAbsolutePath(normalizedPath);
                if (syntaxTree == null) continue;
                
                var root = syntaxTree.GetRoot();

                // Enum declarations are not TypeDeclarationSyntax, so enums declared in root files
                // are reached only when some analysed type refers to them.
                var typeDeclarations = root.DescendantNodes().OfType<TypeDeclarationSyntax>();

                foreach (var typeDeclaration in typeDeclarations) {
                    // Base classes and interfaces are processed as roots too, so a scene script's
                    // project base type is analysed even when nothing else names it.
                    if (typeDeclaration.BaseList != null) {
                        foreach (var baseType in typeDeclaration.BaseList.Types) {
                            SemanticModel semanticModel = _compilation.GetSemanticModel(syntaxTree);
                            var typeInfo = semanticModel.GetTypeInfo(baseType.Type);

                            if (typeInfo.Type is INamedTypeSymbol namedType) {
                                ProcessMainTypeDeclarations(namedType);
                            }
                        }
                    }

                    INamedTypeSymbol symbol = _compilation.GetSemanticModel(syntaxTree).GetDeclaredSymbol(typeDeclaration);
                    if (symbol != null) {
                        ProcessMainTypeDeclarations(symbol);
                    }
                }
            }
        }
        /// <summary>
        /// Only project types of interface, class, struct or enum kind that have not been analysed
        /// are recorded and walked. Delegates and any other kinds stop here.
        /// </summary>
        private static void ProcessMainTypeDeclarations(INamedTypeSymbol symbol)
        {
            // The check uses the symbol's plain display string, not the generic definition string
            // the other helpers use through NormalizeTypeToString.
            if (symbol != null && IsTypeDefinedInCaffeinePlus(symbol.ToString()) && !_alreadyAnalyzedTypes.Contains(symbol.ToString()))
            {
                switch (symbol.TypeKind)
                {
                    case TypeKind.Interface:
                    case TypeKind.Class:
                    case TypeKind.Struct:
                    case TypeKind.Enum:
                        _referencedTypes.Add(symbol);
                        CollectReferencedTypes(symbol);
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// Records the project types a type depends on and walks each one depth first. Each queued
        /// type is analysed through a nested call, so long dependency chains deepen the call stack.
        /// </summary>
        private static void CollectReferencedTypes(INamedTypeSymbol type) {
            if (type == null || string.IsNullOrEmpty(type.ToString())) return;

            string typeName = type.ToString();

            bool partial = false;

            // For a name listed as partial, the first visit records 1 and later visits add one.
            // Once the count reaches the number of partial declarations, the type is marked
            // analysed and the call returns without analysis. With three declarations, visits one
            // and two analyse the type and visit three stops.
            if (_typePartialCounts.ContainsKey(typeName))
            {
                partial = true;

                if (!_typePartialCountsAnalyzed.ContainsKey(typeName))
                {
                    _typePartialCountsAnalyzed.Add(typeName, 1);
                }
                else
                {
                    if (_typePartialCounts.TryGetValue(typeName, out int maxCount))
                    {
                        if (_typePartialCountsAnalyzed.TryGetValue(typeName, out int currentCount))
                        {
                            currentCount += 1;
                            if (currentCount >= maxCount)
                            {
                                _alreadyAnalyzedTypes.Add(typeName);
                                return;
                            }

                            _typePartialCountsAnalyzed[typeName] = currentCount;
                        }
                    }
                }
            }
            // Other types are marked before their members are walked. Any cycle that leads back to
            // them then ends at the Contains check.
            if (!partial)
            {
                if (_alreadyAnalyzedTypes.Contains(typeName)) return;

                _alreadyAnalyzedTypes.Add(typeName);
            }

            // Types found here are collected first and walked after this type's scan finishes. A
            // type already on the list when it gets marked is still visited, but that visit
            // returns immediately.
            HashSet<INamedTypeSymbol> additionalTypesToAnalyze = new HashSet<INamedTypeSymbol>();

            // Analyze attributes
            foreach (var attr in type.GetAttributes()) {
                var attrType = attr.AttributeClass;
                if (attrType == null) continue;
                
                string normalizedType = NormalizeTypeToString(attrType);
                if (IsTypeDefinedInCaffeinePlus(normalizedType)) {
                    _referencedTypes.Add(attrType);
                    if (!_alreadyAnalyzedTypes.Contains(normalizedType)) {
                        additionalTypesToAnalyze.Add(attrType);
                    }
                }
            }

            // Analyze members
            foreach (var member in type.GetMembers()) {
                if (member is IMethodSymbol method) {
                    AnalyzeAndCollectMethod(method, additionalTypesToAnalyze);
                }
                else if (member is IFieldSymbol field) {
                    AnalyzeAndCollectField(field, additionalTypesToAnalyze);
                }
                else if (member is IPropertySymbol property) {
                    AnalyzeAndCollectProperty(property, additionalTypesToAnalyze);
                }
                else if (member is INamedTypeSymbol nestedType) {
                    AnalyzeAndCollectNestedType(nestedType, additionalTypesToAnalyze);
                }
            }

            // Analyze containing type
            if (type.ContainingType != null) {
                // A nested type pulls in its outer type, because the nested type's file is the
                // outer type's file.
                string containingType = NormalizeTypeToString(type.ContainingType);
                if (IsTypeDefinedInCaffeinePlus(containingType)) {
                    _referencedTypes.Add(type.ContainingType);
                    if (!_alreadyAnalyzedTypes.Contains(containingType)) {
                        additionalTypesToAnalyze.Add(type.ContainingType);
                    }
                }
            }

            // Analyze identifiers referenced inside the declarations.
            foreach (var syntaxReference in type.DeclaringSyntaxReferences)
            {
                // Enum declarations are not TypeDeclarationSyntax, so enums skip this identifier
                // scan. Every partial declaration of the type is scanned.
                var syntax = syntaxReference.GetSyntax() as TypeDeclarationSyntax;

                if (syntax != null)
                {
                    SyntaxTree syntaxTree = syntax.SyntaxTree;
                    SemanticModel semanticModel = _compilation.GetSemanticModel(syntaxTree);

                    var typeReferences = syntax.DescendantNodes()
                        .OfType<IdentifierNameSyntax>();

                    foreach (var reference in typeReferences)
                    {
                        // For an identifier naming a variable, field or parameter, this yields
                        // that value's type, not a type name. This lets uses inside bodies and
                        // generic type arguments be found as well.
                        var referencedType = semanticModel.GetTypeInfo(reference).Type as INamedTypeSymbol;
                        if (referencedType != null)
                        {
                            string normalizedType = NormalizeTypeToString(referencedType);
                            if (IsTypeDefinedInCaffeinePlus(normalizedType))
                            {
                                _referencedTypes.Add(referencedType);
                                if (!_alreadyAnalyzedTypes.Contains(normalizedType))
                                {
                                    additionalTypesToAnalyze.Add(referencedType);
                                }
                            }
                        }
                    }
                }
            }

            foreach (var nestedType in additionalTypesToAnalyze) {
                CollectReferencedTypes(nestedType);
            }
        }

        /// <summary>
        /// Signature types are checked for every method symbol, including accessors and
        /// constructors. Bodies are scanned only for declarations that are MethodDeclarationSyntax.
        /// </summary>
        private static void AnalyzeAndCollectMethod(IMethodSymbol method, HashSet<INamedTypeSymbol> additionalTypesToAnalyze) {
            if (method == null) return;

            AnalyzeAndCollectType(method.ReturnType, additionalTypesToAnalyze);
            foreach (var param in method.Parameters) {
                AnalyzeAndCollectType(param.Type, additionalTypesToAnalyze);
            }

            foreach (var syntaxReference in method.DeclaringSyntaxReferences)
            {
                SyntaxNode syntax = syntaxReference.GetSyntax();
                MethodDeclarationSyntax methodDeclaration = syntax as MethodDeclarationSyntax;

                if (methodDeclaration != null)
                {
                    SemanticModel semanticModel = _compilation.GetSemanticModel(syntax.SyntaxTree);

                    var localVariables = methodDeclaration.DescendantNodes().OfType<VariableDeclarationSyntax>();
                    foreach (var variable in localVariables)
                    {
                        // For a var declaration this resolves to the inferred type, so implicitly
                        // typed locals are covered.
                        var variableType = semanticModel.GetTypeInfo(variable.Type).Type;

                        if (variableType is INamedTypeSymbol namedType)
                        {
                            AnalyzeAndCollectType(variableType, additionalTypesToAnalyze);
                        }

                        foreach (var declarator in variable.Variables)
                        {
                            if (declarator?.Initializer == null)
                            {
                                continue;
                            }

                            // The initializer's own type can differ from the declared one, for
                            // example a derived project type assigned to a base-typed local, so
                            // both are checked.
                            var initializerType = semanticModel.GetTypeInfo(declarator.Initializer.Value).Type;

                            if (initializerType is INamedTypeSymbol)
                            {
                                AnalyzeAndCollectType(initializerType, additionalTypesToAnalyze);
                            }
                        }
                    }

                    // Analyze object creation expressions
                    var objectCreations = methodDeclaration.DescendantNodes().OfType<ObjectCreationExpressionSyntax>();
                    foreach (var creation in objectCreations)
                    {
                        var typeInfo = semanticModel.GetTypeInfo(creation);
                        if (typeInfo.Type is INamedTypeSymbol namedType)
                        {
                            AnalyzeAndCollectType(typeInfo.Type, additionalTypesToAnalyze);
                        }
                    }

                    // Analyze member/property access
                    var memberAccesses = methodDeclaration.DescendantNodes().OfType<MemberAccessExpressionSyntax>();
                    foreach (var access in memberAccesses)
                    {
                        var typeInfo = semanticModel.GetTypeInfo(access);
                        if (typeInfo.Type is INamedTypeSymbol namedType)
                        {
                            AnalyzeAndCollectType(typeInfo.Type, additionalTypesToAnalyze);
                        }

                        // The receiver's type is checked as well as the accessed member's result.
                        // This catches a project type that is only dereferenced and never stored.
                        var expression = access.Expression;
                        if (expression != null)
                        {
                            var expressionTypeInfo = semanticModel.GetTypeInfo(expression);
                            if (expressionTypeInfo.Type is INamedTypeSymbol)
                            {
                                AnalyzeAndCollectType(expressionTypeInfo.Type, additionalTypesToAnalyze);
                            }
                        }
                    }

                    var invocations = methodDeclaration.DescendantNodes().OfType<InvocationExpressionSyntax>();
                    foreach (var invocation in invocations)
                    {
                        var symbolInfo = semanticModel.GetSymbolInfo(invocation);
                        // Calls that do not bind to a single method, such as failed or ambiguous
                        // overloads, have no Symbol and are skipped.
                        if (symbolInfo.Symbol is IMethodSymbol invokedMethod)
                        {
                            AnalyzeAndCollectType(invokedMethod.ContainingType, additionalTypesToAnalyze);

                            // The first listed parameter of an extension method is checked
                            // explicitly before the full parameter loop below.
                            if (invokedMethod.IsExtensionMethod)
                            {
                                var firstParameter = invokedMethod.Parameters.FirstOrDefault();
                                if (firstParameter != null)
                                {
                                    AnalyzeAndCollectType(firstParameter.Type, additionalTypesToAnalyze);
                                }
                            }

                            AnalyzeAndCollectType(invokedMethod.ReturnType, additionalTypesToAnalyze);
                            foreach (var param in invokedMethod.Parameters)
                            {
                                AnalyzeAndCollectType(param.Type, additionalTypesToAnalyze);
                            }
                        }
                    }

                    // The converted type is the delegate or expression type the lambda is assigned
                    // to, which can be a project delegate or generic over project types.
                    var lambdaExpressions = methodDeclaration.DescendantNodes().OfType<LambdaExpressionSyntax>();
                    foreach (var lambda in lambdaExpressions)
                    {
                        var lambdaTypeInfo = semanticModel.GetTypeInfo(lambda);
                        if (lambdaTypeInfo.ConvertedType is INamedTypeSymbol)
                        {
                            AnalyzeAndCollectType(lambdaTypeInfo.ConvertedType, additionalTypesToAnalyze);
                        }
                    }
                    var anonymousMethods = methodDeclaration.DescendantNodes().OfType<AnonymousMethodExpressionSyntax>();
                    foreach (var anonMethod in anonymousMethods)
                    {
                        var anonMethodTypeInfo = semanticModel.GetTypeInfo(anonMethod);
                        if (anonMethodTypeInfo.ConvertedType is INamedTypeSymbol)
                        {
                            AnalyzeAndCollectType(anonMethodTypeInfo.ConvertedType, additionalTypesToAnalyze);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Only the attributes and the field's own named type are checked. Array and pointer fields
        /// are not named types and are skipped here, and a constructed generic is matched by its
        /// definition.
        /// </summary>
        private static void AnalyzeAndCollectField(IFieldSymbol field, HashSet<INamedTypeSymbol> additionalTypesToAnalyze) {
            if (field == null) return;

            foreach (var attr in field.GetAttributes()) {
                var attrType = attr.AttributeClass;
                if (attrType == null) continue;

                string normalizedType = NormalizeTypeToString(attrType);
                if (IsTypeDefinedInCaffeinePlus(normalizedType))
                {
                    _referencedTypes.Add(attrType);
                    if (!_alreadyAnalyzedTypes.Contains(normalizedType)) {
                        additionalTypesToAnalyze.Add(attrType);
                    }
                }
            }

            var fieldType = field.Type as INamedTypeSymbol;
            if (fieldType != null)
            {
                string normalizedType = NormalizeTypeToString(fieldType);
                if (IsTypeDefinedInCaffeinePlus(normalizedType)) {
                    _referencedTypes.Add(fieldType);
                    if (!_alreadyAnalyzedTypes.Contains(normalizedType))
                    {
                        additionalTypesToAnalyze.Add(fieldType);
                    }
                }
            }
        }
        /// <summary>
        /// Unlike the field helper, this routes attributes and the property type through
        /// AnalyzeAndCollectType, which applies the same project-type test.
        /// </summary>
        private static void AnalyzeAndCollectProperty(IPropertySymbol property, HashSet<INamedTypeSymbol> additionalTypesToAnalyze) {
            if (property == null) return;

            // Attributes
            foreach (var attr in property.GetAttributes()) {
                var attrType = attr.AttributeClass;
                if (attrType == null) continue;

                AnalyzeAndCollectType(attrType, additionalTypesToAnalyze);
            }

            // Type analysis
            var propertyType = property.Type as INamedTypeSymbol;
            if (propertyType != null) {
                AnalyzeAndCollectType(propertyType, additionalTypesToAnalyze);
            }

            // Analyze accessor bodies to obtain typing
            foreach (var syntaxReference in property.DeclaringSyntaxReferences)
            {
                var syntaxNode = syntaxReference.GetSyntax();
                var propertyDeclaration = syntaxNode as PropertyDeclarationSyntax;

                // Expression-bodied properties have no accessor list, and only get and set
                // accessors are scanned.
                if (propertyDeclaration != null)
                {
                    var semanticModel = _compilation.GetSemanticModel(syntaxNode.SyntaxTree);

                    // Analyze get accessor
                    if (propertyDeclaration.AccessorList != null && propertyDeclaration.AccessorList.Accessors.Any(a => a.Kind() == SyntaxKind.GetAccessorDeclaration))
                    {
                        var getAccessor = propertyDeclaration.AccessorList.Accessors.First(a => a.Kind() == SyntaxKind.GetAccessorDeclaration);
                        // An expression-bodied accessor has a null Body, which AnalyzeAccessorBody
                        // treats as nothing to scan.
                        AnalyzeAccessorBody(getAccessor.Body, semanticModel, additionalTypesToAnalyze);
                    }

                    // Analyze set accessor
                    if (propertyDeclaration.AccessorList != null && propertyDeclaration.AccessorList.Accessors.Any(a => a.Kind() == SyntaxKind.SetAccessorDeclaration))
                    {
                        var setAccessor = propertyDeclaration.AccessorList.Accessors.First(a => a.Kind() == SyntaxKind.SetAccessorDeclaration);
                        AnalyzeAccessorBody(setAccessor.Body, semanticModel, additionalTypesToAnalyze);
                    }
                }
            }
        }
        /// <summary>
        /// Nested project types are queued like any other and also handed to
        /// ProcessMainTypeDeclarations once per declaring TypeDeclarationSyntax.
        /// </summary>
        private static void AnalyzeAndCollectNestedType(INamedTypeSymbol type, HashSet<INamedTypeSymbol> additionalTypesToAnalyze) {
            if (type == null) return;

            string normalizedType = NormalizeTypeToString(type);
            if (IsTypeDefinedInCaffeinePlus(normalizedType)) {
                _referencedTypes.Add(type);
                if (!_alreadyAnalyzedTypes.Contains(normalizedType)) {
                    additionalTypesToAnalyze.Add(type);
                }


                foreach (var syntaxReference in type.DeclaringSyntaxReferences)
                {
                    var syntax = syntaxReference.GetSyntax() as TypeDeclarationSyntax;

                    if (syntax != null)
                    {
                        // This analyses the nested type immediately when it is not yet marked,
                        // before the outer type finishes its own member scan.
                        ProcessMainTypeDeclarations(type);
                    }
                }
            }
        }
        /// <summary>
        /// The common project-type test: only named types qualify, so arrays, type parameters,
        /// pointers and null are ignored. A match is always recorded and is queued only if not yet
        /// analysed.
        /// </summary>
        private static void AnalyzeAndCollectType(ITypeSymbol typeSymbol, HashSet<INamedTypeSymbol> additionalTypesToAnalyze)
        {
            INamedTypeSymbol namedType = typeSymbol as INamedTypeSymbol;
            if (namedType != null)
            {
                string normalizedType = NormalizeTypeToString(namedType);
                if (IsTypeDefinedInCaffeinePlus(normalizedType))
                {
                    _referencedTypes.Add(namedType);
                    if (!_alreadyAnalyzedTypes.Contains(normalizedType))
                    {
                        additionalTypesToAnalyze.Add(namedType);
                    }
                }
            }
        }
        /// <summary>
        /// A lighter version of the method-body scan. It covers calls, member accesses and object
        /// creations, but not locals, lambdas or receiver types.
        /// </summary>
        private static void AnalyzeAccessorBody(BlockSyntax accessorBody, SemanticModel semanticModel, HashSet<INamedTypeSymbol> additionalTypesToAnalyze)
        {
            if (accessorBody == null) return;

            foreach (var statement in accessorBody.Statements)
            {
                var invocations = statement.DescendantNodes().OfType<InvocationExpressionSyntax>();
                foreach (var invocation in invocations)
                {
                    var symbolInfo = semanticModel.GetSymbolInfo(invocation);
                    if (symbolInfo.Symbol is IMethodSymbol invokedMethod)
                    {
                        AnalyzeAndCollectType(invokedMethod.ContainingType, additionalTypesToAnalyze);
                        AnalyzeAndCollectType(invokedMethod.ReturnType, additionalTypesToAnalyze);
                        foreach (var param in invokedMethod.Parameters)
                        {
                            AnalyzeAndCollectType(param.Type, additionalTypesToAnalyze);
                        }
                    }
                }

                var memberAccesses = statement.DescendantNodes().OfType<MemberAccessExpressionSyntax>();
                foreach (var access in memberAccesses)
                {
                    var typeInfo = semanticModel.GetTypeInfo(access);
                    if (typeInfo.Type is INamedTypeSymbol)
                    {
                        AnalyzeAndCollectType(typeInfo.Type, additionalTypesToAnalyze);
                    }
                }

                var objectCreations = statement.DescendantNodes().OfType<ObjectCreationExpressionSyntax>();
                foreach (var creation in objectCreations)
                {
                    var typeInfo = semanticModel.GetTypeInfo(creation);
                    if (typeInfo.Type is INamedTypeSymbol)
                    {
                        AnalyzeAndCollectType(typeInfo.Type, additionalTypesToAnalyze);
                    }
                }
            }
        }

        /// <summary>
        /// The cache is keyed by display name, so two symbols with the same display string share
        /// one location lookup. Types with no source file are not cached and add nothing.
        /// </summary>
        private static void ExtractRelevantScripts(HashSet<INamedTypeSymbol> referencedTypes)
        {
            Dictionary<string, HashSet<string>> scriptCache = new Dictionary<string, HashSet<string>>();

            foreach (var type in referencedTypes)
            {
                string typeName = type.ToString();

                if (string.IsNullOrEmpty(typeName))
                    continue;

                if (!scriptCache.TryGetValue(typeName, out var scripts))
                {
                    scripts = GetFilePathsFromLocations(type);
                    if (scripts == null || scripts.Count < 1)
                        continue;
                    
                    scriptCache[typeName] = scripts;
                }

                // Files outside Assets keep their absolute form from ConvertToRelativePath and are
                // dropped here, so only project scripts are reported.
                foreach (var script in scripts.Where(filePath => filePath.StartsWith("Assets/")))
                {
                    _relevantScripts.Add(script);
                }
            }
        }
        /// <summary>
        /// A type's own locations list every partial file. Files declaring a generic base class or
        /// generic interface are added as well, because the type's file compiles only with them.
        /// </summary>
        private static HashSet<string> GetFilePathsFromLocations(INamedTypeSymbol type)
        {
            var filePaths = new HashSet<string>();

            var baseType = type.BaseType;
            // Only a generic base contributes files here. A non-generic base is reached as its own
            // referenced type.
            if (baseType != null && baseType.IsGenericType)
            {
                foreach (Location location in type.BaseType.OriginalDefinition.Locations)
                {
                    string filePath = location.SourceTree?.FilePath;
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        filePath = ConvertToRelativePath(filePath);

                        filePaths.Add(filePath);
                    }
                }
            }

            // The same holds for each generic interface the type implements.
            foreach (var interfaceType in type.Interfaces)
            {
                if (interfaceType.IsGenericType)
                {
                    foreach (Location location in interfaceType.OriginalDefinition.Locations)
                    {
                        string filePath = location.SourceTree?.FilePath;
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            filePath = ConvertToRelativePath(filePath);

                            filePaths.Add(filePath);
                        }
                    }
                }
            }

            foreach (Location location in type.Locations)
            {
                string filePath = location.SourceTree?.FilePath;
                if (!string.IsNullOrEmpty(filePath))
                {
                    filePath = ConvertToRelativePath(filePath);

                    filePaths.Add(filePath);
                }
            }

            return filePaths;
        }
        /// <summary>
        /// With dataPath D/Assets, the path D/Assets/Ui/Menu.cs becomes Assets/Ui/Menu.cs. The
        /// trailing slash keeps a sibling folder such as D/AssetsOld from matching, and the
        /// comparison is case-sensitive.
        /// </summary>
        private static string ConvertToRelativePath(string absolutePath)
        {
            string normalizedPath = absolutePath.Replace("\\", "/");
            // The path is made relative to the project's own Assets folder, whatever its parent
            // folders are named. Paths outside it are returned unchanged and later filtered out.
            string assetsPath = Application.dataPath.Replace("\\", "/") + "/";

            return normalizedPath.StartsWith(assetsPath, System.StringComparison.Ordinal)
                ? "Assets/" + normalizedPath.Substring(assetsPath.Length)
                : normalizedPath;
        }

        /// <summary>
        /// Defines what counts as a project type for the rest of the pass. When there are no trees,
        /// the compilation is null but this loop does not run.
        /// </summary>
        private static void CollectAllTypes()
        {
            _assemblyDeclaredTypes = new HashSet<string>();

            foreach (var tree in _syntaxTrees.Values)
            {
                SemanticModel model = _compilation.GetSemanticModel(tree);
                SyntaxNode root = tree.GetRoot();

                // BaseTypeDeclarationSyntax includes enums. Nested declarations are found here and
                // again through AddTypeAndNestedTypes, and the HashSet removes the duplicates.
                IEnumerable<BaseTypeDeclarationSyntax> declarations = root.DescendantNodes().OfType<BaseTypeDeclarationSyntax>();

                foreach (var declaration in declarations)
                {
                    INamedTypeSymbol symbol = model.GetDeclaredSymbol(declaration);
                    if (symbol != null)
                    {
                        AddTypeAndNestedTypes(symbol);
                    }
                }
            }
        }
        /// <summary>
        /// Names use the symbol's display string, so a generic is stored as its definition, for
        /// example Ns.Box&lt;T&gt;, which matches what NormalizeTypeToString produces.
        /// </summary>
        private static void AddTypeAndNestedTypes(INamedTypeSymbol type)
        {
            string fullTypeName = type.ToString();
            _assemblyDeclaredTypes.Add(fullTypeName);

            foreach (var nestedType in type.GetTypeMembers())
            {
                AddTypeAndNestedTypes(nestedType);
            }
        }

        /// <summary>
        /// Used to determine if a type is defined in that project or is external. Any type
        /// defined inside the project will be analyzed.
        /// </summary>
        private static bool IsTypeDefinedInCaffeinePlus(string typeName)
        {
            // This is false before the first pass and after EndAnalyzer, when the set is null or
            // empty.
            if (string.IsNullOrEmpty(typeName) || _assemblyDeclaredTypes == null)
                return false;

            return _assemblyDeclaredTypes.Contains(typeName);
        }
        /// <summary>
        /// Builds a dotted grouping key for CheckCompilation from the declaration syntax alone.
        /// Type parameters are not included, so Box and Box&lt;T&gt; in the same place give the
        /// same key.
        /// </summary>
        private static string GetFullTypeName(TypeDeclarationSyntax typeDeclaration)
        {
            List<string> nameParts = new List<string>();
            
            var currentTypeDeclaration = typeDeclaration;
            while (currentTypeDeclaration != null)
            {
                nameParts.Insert(0, currentTypeDeclaration.Identifier.Text);
                
                currentTypeDeclaration = currentTypeDeclaration.Parent as TypeDeclarationSyntax;
            }
            
            // Ancestors walks upward, so only the innermost namespace block is used. For namespace
            // A { namespace B { class C { class D } } }, D gives B.C.D.
            var namespaceDeclaration = typeDeclaration
                .Ancestors()
                .OfType<NamespaceDeclarationSyntax>()
                .FirstOrDefault();
    
            if (namespaceDeclaration != null)
            {
                nameParts.Insert(0, namespaceDeclaration.Name.ToString());
            }
            
            return string.Join(".", nameParts);
        }
        /// <summary>
        /// Returns null for a null type or an empty name, which IsTypeDefinedInCaffeinePlus then
        /// rejects. For example, Ns.Box&lt;int&gt; becomes Ns.Box&lt;T&gt;.
        /// </summary>
        private static string NormalizeTypeToString(INamedTypeSymbol type) {
            if (type == null || string.IsNullOrEmpty(type.ToString()))
                return null;

            // If the type is generic, return the definition without the specified types

            return type.IsGenericType ? type.OriginalDefinition.ToString() : type.ToString();
        }

        /// <summary>
        /// Parses every .cs file under Assets with the project's preprocessor defines. Files that
        /// disappear between listing and reading are skipped.
        /// </summary>
        private static void CollectAllSyntaxTrees()
        {
            CSharpParseOptions parseOptions = GetParseOptionsWithSymbols();

            var scriptFiles = Directory.GetFiles(Application.dataPath, "*.cs", SearchOption.AllDirectories)
                .Select(path => path.Replace('\\', '/'))
                .Where(path => !string.IsNullOrEmpty(path))
                .ToList();

            foreach (var scriptFile in scriptFiles)
            {
                if (File.Exists(scriptFile))
                {
                    string scriptText = File.ReadAllText(scriptFile);
                    var syntaxTree = CSharpSyntaxTree.ParseText(scriptText, parseOptions, path: scriptFile);
                    var root = syntaxTree.GetRoot();
                    // The partial counts are keyed by the bare identifier, so partial declarations
                    // of the same name anywhere in Assets add to one count.
                    var typeDeclarations = root.DescendantNodes()
                        .OfType<TypeDeclarationSyntax>()
                        .Where(declaration => declaration.Modifiers.Any(modifier => modifier.IsKind(SyntaxKind.PartialKeyword)));
                    
                    foreach (var declaration in typeDeclarations)
                    {
                        string typeName = declaration.Identifier.Text;
                        
                        if (_typePartialCounts.ContainsKey(typeName))
                        {
                            _typePartialCounts[typeName]++;
                        }
                        else
                        {
                            _typePartialCounts[typeName] = 1;
                        }
                    }

                    // The key is the absolute path with forward slashes, so that
                    // FindReferencedTypes can look roots up after normalizing them the same way.
                    _syntaxTrees.Add(scriptFile, syntaxTree);
                }
            }
        }
        private static SyntaxTree GetSyntaxTreeFromAbsolutePath(string path)
        {
            if (_syntaxTrees.TryGetValue(path, out var syntaxTree))
            {
                return syntaxTree;
            }

            return null;
        }

        /// <summary>
        /// Leaves _compilation null when nothing was parsed. Names resolve only against the parsed
        /// sources and this single assembly reference.
        /// </summary>
        private static void CreateScriptCompilation()
        {
            if (_syntaxTrees == null || _syntaxTrees.Count < 1)
                return;

            // If the assembly file does not exist, CreateFromFile throws. The exception leaves the
            // entry method after EndAnalyzer runs in its finally block.
            List<MetadataReference> references = new List<MetadataReference>
            {
                MetadataReference.CreateFromFile(_assemblyPath)
            };

            _compilation = CSharpCompilation
                .Create("TempCompilation")
                .AddSyntaxTrees(_syntaxTrees.Values)
                .AddReferences(references);
        }

        /// <summary>
        /// Compiles only the given files, which are Assets-relative paths read from the working
        /// directory, and reports whether they compile. An unreadable path throws.
        /// </summary>
        private static bool CheckCompilation(List<string> scriptPaths)
        {

            CSharpParseOptions parseOptions = GetParseOptionsWithSymbols();

            HashSet<SyntaxTree> syntaxTrees = new HashSet<SyntaxTree>();
            Dictionary<string, List<SyntaxTree>> partialTypes = new Dictionary<string, List<SyntaxTree>>();

            foreach (var scriptFile in scriptPaths)
            {
                string scriptText = File.ReadAllText(scriptFile);
                var syntaxTree = CSharpSyntaxTree.ParseText(scriptText, parseOptions, path: scriptFile);

                var root = syntaxTree.GetRoot();
                List<TypeDeclarationSyntax> declarations = root.DescendantNodes()
                    .OfType<TypeDeclarationSyntax>()
                    .Where(declaration => declaration.Modifiers.Any(mod => mod.IsKind(SyntaxKind.PartialKeyword)))
                    .ToList();

                // Files with partial declarations are grouped by full type name before being
                // added. Each file is parsed once, so the set holds each file's tree at most once.
                if (declarations.Any())
                {
                    foreach (var decl in declarations)
                    {
                        string fullName = GetFullTypeName(decl);
                        if (!partialTypes.ContainsKey(fullName))
                        {
                            partialTypes[fullName] = new List<SyntaxTree>();
                        }
                        partialTypes[fullName].Add(syntaxTree);
                    }
                }
                else
                {
                    syntaxTrees.Add(syntaxTree);
                }
            }

            foreach (var entry in partialTypes)
            {
                foreach (var tree in entry.Value)
                {
                    syntaxTrees.Add(tree);
                }
            }

            // References every loaded, file-backed assembly except the project's own built one.
            // Types declared in project scripts outside the list therefore fail to resolve.
            List<PortableExecutableReference> references = AppDomain.CurrentDomain
                .GetAssemblies()
                .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location) && !a.Location.EndsWith("CaffeinePlus.dll", System.StringComparison.OrdinalIgnoreCase))
                .Select(a => MetadataReference.CreateFromFile(a.Location))
                .ToList();

            var compilationOptions = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
                .WithAssemblyIdentityComparer(DesktopAssemblyIdentityComparer.Default);

            var compilation = CSharpCompilation.Create(
                "TemporaryCompilation",
                syntaxTrees: syntaxTrees,
                references: references,
                options: compilationOptions);
            
            // Only errors count, so warnings do not fail the check. An empty file list produces no
            // diagnostics and passes.
            var diagnostics = compilation.GetDiagnostics();

            // Check that there are no compilation errors
            return !diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error);
        }

        /// <summary>
        /// Uses the defines Unity applies to the CaffeinePlus assembly, so #if blocks parse the
        /// same way they do in the editor build.
        /// </summary>
        private static CSharpParseOptions GetParseOptionsWithSymbols()
        {
            return new CSharpParseOptions(LanguageVersion.Default, preprocessorSymbols: CompilationPipeline.GetDefinesFromAssemblyName("CaffeinePlus"));
        }
    }
}
