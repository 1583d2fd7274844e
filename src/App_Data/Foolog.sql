create table login(id int identity primary key, name nvarchar(100), email nvarchar(100), password varchar(32));
create table ForgotCode(id int identity primary key, Code nvarchar(10), Email nvarchar(100));
create table Recpies(FoodId int identity primary key, FoodTitle nvarchar(200), FoodText nvarchar(4000), FoodUrl nvarchar(100), FoodDate nvarchar(50));
create table videos(id int identity primary key, VideoLink nvarchar(4000));
create table myblog(PostId int identity primary key, BlogTitle nvarchar(200), BlogText nvarchar(4000), BlogUrl nvarchar(100));
create table BlogComments(Id int identity primary key, Comment nvarchar(1000), CommentId int, PostId int);
create table ProfileImg(id int identity primary key, Image nvarchar(100));
insert into ProfileImg values(N'');
create table contact(id int identity primary key, name nvarchar(100), email nvarchar(100), message nvarchar(4000));
