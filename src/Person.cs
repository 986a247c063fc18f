using System;
using System.CodeDom.Compiler;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Xml.Serialization;
namespace Ellemex.Framework.MediaLibrary
{
	[GeneratedCode("EdmxTool", "1.0.0.0"), EdmEntityType(NamespaceName="Model", Name="Person"), DataContract(IsReference=true), Serializable()]
	public class Person : EntityBase
	{
		private static QueryAdapter1<Entities, long, Person> PersonKeyQuery;

		private long _PKPerson;

		private long _FKKeyFace;

		private string _PersonName;

		public static Person CreateNewPerson(Entities context, string personName, long personFaceKey)
		{
			if (context == null)
			{
				throw new ArgumentNullException("context");
			}
			Person person = Person.CreatePerson(0L, personFaceKey, personName);
			context.AddToPerson(person);
			return person;
		}

		public static Person GetPerson(Entities entities, long primaryKey)
		{
			return Person.PersonKeyQuery.Invoke(entities, primaryKey);
		}

		public static Person CreatePerson(long pKPerson, long fKKeyFace, string personName)
		{
			return new Person()
			{
				PKPerson = pKPerson,
				FKKeyFace = fKKeyFace,
				PersonName = personName
			};
		}

		[DataMember, EdmScalarProperty(EntityKeyProperty=true, IsNullable=false)]
		public long PKPerson
		{
			get
			{
				return this._PKPerson;
			}
			set
			{
				if (this._PKPerson == value)
				{
					return;
				}
				this.ReportPropertyChanging("PKPerson");
				this._PKPerson = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("PKPerson");
			}
		}

		[DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
		public long FKKeyFace
		{
			get
			{
				return this._FKKeyFace;
			}
			set
			{
				this.ReportPropertyChanging("FKKeyFace");
				this._FKKeyFace = StructuralObject.SetValidValue(value);
				this.ReportPropertyChanged("FKKeyFace");
			}
		}

		[DataMember, EdmScalarProperty(EntityKeyProperty=false, IsNullable=false)]
		public string PersonName
		{
			get
			{
				return this._PersonName;
			}
			set
			{
				this.ReportPropertyChanging("PersonName");
				this._PersonName = StructuralObject.SetValidValue(value, false);
				this.ReportPropertyChanged("PersonName");
			}
		}

		public Person()
		{
		}

		static Person()
		{
			ParameterExpression parameterExpression = System.Linq.Expressions.Expression.Parameter(typeof(Entities), "entities");
			ParameterExpression parameterExpression1 = System.Linq.Expressions.Expression.Parameter(typeof(long), "key");
			MethodInfo methodInfo = typeof(Queryable).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
				.Single<MethodInfo>((MethodInfo m) => m.Name == "FirstOrDefault"
					&& m.IsGenericMethodDefinition
					&& m.IsStatic
					&& m.GetGenericArguments().Length == 1
					&& m.GetParameters().Length == 1
					&& m.ReturnType == m.GetGenericArguments()[0]
					&& m.GetParameters().Select<ParameterInfo, Type>((ParameterInfo p) => p.ParameterType).SequenceEqual<Type>(new Type[] { typeof(IQueryable<>).MakeGenericType(new Type[] { m.GetGenericArguments()[0] }) }))
				.MakeGenericMethod(new Type[] { typeof(Person) });
			MethodInfo methodInfo1 = typeof(Queryable).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.DeclaredOnly)
				.Single<MethodInfo>((MethodInfo m) => m.Name == "Where"
					&& m.IsGenericMethodDefinition
					&& m.IsStatic
					&& m.GetGenericArguments().Length == 1
					&& m.GetParameters().Length == 2
					&& m.ReturnType == typeof(IQueryable<>).MakeGenericType(new Type[] { m.GetGenericArguments()[0] })
					&& m.GetParameters().Select<ParameterInfo, Type>((ParameterInfo p) => p.ParameterType).SequenceEqual<Type>(new Type[] { typeof(IQueryable<>).MakeGenericType(new Type[] { m.GetGenericArguments()[0] }), typeof(Expression<>).MakeGenericType(new Type[] { typeof(Func<,>).MakeGenericType(new Type[] { m.GetGenericArguments()[0], typeof(bool) }) }) }))
				.MakeGenericMethod(new Type[] { typeof(Person) });
			ParameterExpression itemParameter = System.Linq.Expressions.Expression.Parameter(typeof(Person), "item");
			System.Linq.Expressions.Expression personsExpression = System.Linq.Expressions.Expression.Property(parameterExpression, typeof(Entities).GetMethod("get_Person", new Type[0]));
			System.Linq.Expressions.Expression keyFilter = System.Linq.Expressions.Expression.Quote(System.Linq.Expressions.Expression.Lambda<Func<Person, bool>>(System.Linq.Expressions.Expression.Equal(System.Linq.Expressions.Expression.Property(itemParameter, typeof(Person).GetMethod("get_PKPerson", new Type[0])), parameterExpression1), new ParameterExpression[] { itemParameter }));
			System.Linq.Expressions.Expression[] expressionArray = new System.Linq.Expressions.Expression[]
			{
				System.Linq.Expressions.Expression.Call(null, methodInfo1, new System.Linq.Expressions.Expression[] { personsExpression, keyFilter })
			};
			Person.PersonKeyQuery = new QueryAdapter1<Entities, long, Person>(System.Linq.Expressions.Expression.Lambda<Func<Entities, long, Person>>(System.Linq.Expressions.Expression.Call(null, methodInfo, expressionArray), new ParameterExpression[] { parameterExpression, parameterExpression1 }));
		}
	}
}
