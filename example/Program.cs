// The library's jobs against a MongoDB server given as the first argument.
using MongoDB.Driver;
using Velreza.Domain;
using Velreza.Repository.MongoDb;
using Velreza.Result;
using Velreza.Result.Errors;

// With no argument it connects to MongoDB's default port on the local machine.
var client = new MongoClient(args.Length > 0 ? args[0] : "mongodb://127.0.0.1:27017");
var people = client.GetDatabase("example").GetCollection<Person>("people");
var repository = new MongoDbRepository<Person, string>(people);

Print("add ada", repository.Add(new Person { Id = "ada", Name = "Ada" }));
Print("add bob", await repository.AddAsync(new Person { Id = "bob", Name = "Bob" }));
Print("get ada", repository.GetById("ada"));
// Id ada is already stored, so this prints through the SimpleError branch with a DUPLICATE code.
Print("add ada again", repository.Add(new Person { Id = "ada", Name = "Ada" }));
Print("update ada", await repository.UpdateAsync(new Person { Id = "ada", Name = "Ada Byron" }));
// Only the Id is set because entities are removed by their id; the get that follows then fails
// with NOT_FOUND.
Print("remove ada", repository.Remove(new Person { Id = "ada" }));
Print("get ada", await repository.GetByIdAsync("ada"));

using (var session = await client.StartSessionAsync())
{
    // The caller starts the transaction. The repository built on this session writes inside it,
    // and the unit of work only commits it.
    session.StartTransaction();
    var inSession = new MongoDbRepository<Person, string>(people, session);
    Print("add cy in a transaction", await inSession.AddAsync(new Person { Id = "cy", Name = "Cy" }));
    Print("commit", await new MongoDbUnitOfWork(session).CommitAsync());
}

Print("get cy", repository.GetById("cy"));

// A null Errors means success. A SimpleError prints its code and message, and any other error,
// such as an ExceptionError, prints only its message.
static void Print(string step, Result result) => Console.WriteLine($"{step}: " + result.Errors switch
{
    null => result is Result<Person> found ? $"success, {found.Value!.Id} {found.Value.Name}" : "success",
    SimpleError error => $"{error.Code}, {error.Message}",
    var error => error.Message,
});

/// <summary>The caller's own entity; its Id is stored as the document's _id.</summary>
sealed class Person : IEntity<string>
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
}
