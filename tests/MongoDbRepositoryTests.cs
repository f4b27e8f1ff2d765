/*
 * Runs MongoDbRepository and MongoDbUnitOfWork through the real MongoDB driver against an
 * in-memory StandInServer. xUnit builds a new instance for each test, so every test gets its own
 * server, empty store and client, and Dispose closes the client before the server. Data is seeded
 * and checked through the raw collection rather than the repository, so each test sees exactly
 * what the repository wrote. Successes are checked with IsSuccess and failures by their
 * SimpleError code or ExceptionError type.
 */
using MongoDB.Driver;
using MongoStandIn;
using Velreza.Domain;
using Velreza.Result.Errors;
using Xunit;

namespace Velreza.Repository.MongoDb.Tests;

/// <summary>Each job of the library, through the real driver against the in-memory stand-in server.</summary>
public sealed class MongoDbRepositoryTests : IDisposable
{
    private readonly StandInServer _server = new();
    private readonly MongoClient _client;
    private readonly IMongoCollection<Person> _people;
    private readonly MongoDbRepository<Person, string> _repository;

    public MongoDbRepositoryTests()
    {
        // The short server-selection timeout makes the test that disposes the server fail within
        // about two seconds, not after the driver's longer default wait.
        _client = new MongoClient($"{_server.ConnectionString}/?serverSelectionTimeoutMS=2000");
        _people = _client.GetDatabase("test").GetCollection<Person>("people");
        _repository = new MongoDbRepository<Person, string>(_people);
    }

    public void Dispose()
    {
        _client.Dispose();
        _server.Dispose();
    }

    [Fact]
    public async Task GetById_FindsStoredEntity_AndMissingIdIsNotFound()
    {
        // Seeded through the raw collection, so the read path is tested apart from Add.
        _people.InsertOne(new Person { Id = "1", Name = "Ada" });

        var found = _repository.GetById("1");
        var missing = await _repository.GetByIdAsync("2");

        Assert.True(found.IsSuccess);
        Assert.Equal("Ada", found.Value!.Name);
        Assert.False(missing.IsSuccess);
        Assert.Equal("NOT_FOUND", Assert.IsType<SimpleError>(missing.Errors).Code);
    }

    [Fact]
    public async Task Add_StoresEntity_AndSameIdAgainIsDuplicate()
    {
        var added = _repository.Add(new Person { Id = "1", Name = "Ada" });
        var again = await _repository.AddAsync(new Person { Id = "1", Name = "Bea" });

        Assert.True(added.IsSuccess);
        // Reading back shows the duplicate attempt left "Ada" in place rather than overwriting it
        // with "Bea".
        Assert.Equal("Ada", _people.Find(person => person.Id == "1").Single().Name);
        Assert.Equal("DUPLICATE", Assert.IsType<SimpleError>(again.Errors).Code);
    }

    [Fact]
    public async Task Update_ReplacesStoredDocument_AndMissingEntityIsNotFound()
    {
        _people.InsertOne(new Person { Id = "1", Name = "Ada" });

        var updated = await _repository.UpdateAsync(new Person { Id = "1", Name = "Bea" });
        var missing = _repository.Update(new Person { Id = "2", Name = "Cy" });

        Assert.True(updated.IsSuccess);
        Assert.Equal("Bea", _people.Find(person => person.Id == "1").Single().Name);
        Assert.Equal("NOT_FOUND", Assert.IsType<SimpleError>(missing.Errors).Code);
    }

    [Fact]
    public async Task Remove_DeletesEntity_AndSecondRemoveIsNotFound()
    {
        var person = new Person { Id = "1", Name = "Ada" };
        _people.InsertOne(person);

        var removed = _repository.Remove(person);
        // The second delete of the same entity matches nothing, which has to come back as
        // NOT_FOUND.
        var again = await _repository.RemoveAsync(person);

        Assert.True(removed.IsSuccess);
        Assert.Empty(_people.Find(stored => stored.Id == "1").ToList());
        Assert.Equal("NOT_FOUND", Assert.IsType<SimpleError>(again.Errors).Code);
    }

    [Fact]
    public async Task UnitOfWork_CommitsTheSessionsTransaction()
    {
        using var session = await _client.StartSessionAsync();
        session.StartTransaction();
        var unitOfWork = new MongoDbUnitOfWork(session);

        var added = await new MongoDbRepository<Person, string>(_people, session).AddAsync(new Person { Id = "1", Name = "Ada" });
        // This read runs outside the session while the transaction is still open, so the write is
        // not visible yet and the read fails.
        var beforeCommit = _repository.GetById("1");
        var committed = await unitOfWork.CommitAsync();

        Assert.True(added.IsSuccess);
        Assert.False(beforeCommit.IsSuccess);
        Assert.True(committed.IsSuccess);
        Assert.True(_repository.GetById("1").IsSuccess);
        Assert.Equal(UnitOfWorkCommitMode.ExplicitExternal, unitOfWork.Capabilities.CommitMode);

        // No transaction is ever started on this session, so committing it has to come back as an
        // ExceptionError instead of throwing.
        using var idle = await _client.StartSessionAsync();
        Assert.IsType<ExceptionError>((await new MongoDbUnitOfWork(idle).CommitAsync()).Errors);
    }

    [Fact]
    public void DriverFailure_ComesBackAsExceptionError()
    {
        _people.InsertOne(new Person { Id = "1", Name = "Ada" });
        // Stopping the server makes the driver fail, and the repository must wrap that
        // MongoException in an ExceptionError.
        _server.Dispose();

        var result = _repository.GetById("1");

        Assert.IsAssignableFrom<MongoException>(Assert.IsType<ExceptionError>(result.Errors).Exception);
    }

    public sealed class Person : IEntity<string>
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;
    }
}
